/*
 * Builds the library tree from the shipped Resources files beside the test binary, as startup
 * does. It then checks the tree's shape, its permissions and its patch bytes against the simulated
 * synth, and also the parsing of indexed genre and category strings. Statics and library are each
 * parsed into a flat node list and then merged. Parallel test runs are turned off for the whole
 * assembly because the genre and category lists are static and filled once, by whichever test
 * needs them first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinLibrarian.Tests
{
    /// <summary>
    /// The shipped Resources files, read the way CreateAssetTree and LoadStaticData read them.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Paths resolve against the test binary's base directory, so the Resources folder must be
        /// copied there.
        /// </summary>
        internal static XmlDocument LoadResource(string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Glob.Get().ResourceDirName, name));
            return doc;
        }

        /// <summary>
        /// Fills the genre and category lists from the shipped statics once, as App.OnStartup
        /// does through LoadStaticData.
        /// </summary>
        internal static void LoadShippedLists()
        {
            // The lists are static, so once any test has filled them, later calls return at once.
            if (CGenre.Get.LCIS.Count > 0)
                return;
            SLDataManager sldm = new SLDataManager();
            XmlDataDocument statics = new XmlDataDocument();
            statics.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Glob.Get().ResourceDirName, Glob.Get().XmlStaticsFilename));
            // The file-reading constructor shows its errors in a WPF message box, which Mono lacks.
            typeof(SLDataManager).GetField("_xml_statics_data", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sldm, statics);
            // If the private field is renamed, GetField above gives null and SetValue throws
            // NullReferenceException, so this call never runs.
            sldm.LoadStaticData(CGenre.Get.LCIS, CCategory.Get.LCIS);
        }

        internal static List<AssetNode> BuildShippedTree()
        {
            SLDataManager sldm = new SLDataManager();
            List<AssetNode> statics = new List<AssetNode>();
            XmlNode sroot = sldm.FindNode(null, Glob.Get().XmlAssetGroupTag, LoadResource(Glob.Get().XmlStaticsFilename));
            // Statics are parsed into their own list first, and the merge below puts them into the
            // library tree, where the test looks for them.
            sldm.AddXmlElementToAssetTree(ref statics, null, (XmlElement)sroot, 0);
            List<AssetNode> tree = new List<AssetNode>();
            XmlNode aroot = sldm.FindNode(null, Glob.Get().XmlAssetGroupTag, LoadResource(Glob.Get().XmlAssetFilename));
            sldm.AddXmlElementToAssetTree(ref tree, null, (XmlElement)aroot, 0);
            sldm.MergeStaticsWithAssetTree(tree, statics);
            return tree;
        }

        [Fact]
        public void ShippedTemplateAndStaticsBuildTheTree()
        {
            List<AssetNode> tree = BuildShippedTree();

            Assert.IsType<RootNode>(tree[0]);
            // The test expects the merge to put the statics in place of every insert point,
            // leaving none in the tree.
            Assert.DoesNotContain(tree, n => n is InsertPoint);

            AssetNode factory = tree.Single(n => n is FactoryNode);
            Assert.True(factory.NodeIsInsert);
            Assert.IsType<ComputerNode>(factory.Parent);
            Assert.Same(factory, factory.Parent.FirstChild);
            // The factory is expected at depth 2 and each of its banks one level deeper, at 3.
            Assert.Equal(2, factory.Depth);
            Assert.True(factory.Locked);
            List<AssetNode> factoryBanks = tree.Where(n => n.Parent == factory).ToList();
            Assert.Equal(Glob.Get().NumBanksPerDevice, factoryBanks.Count);
            Assert.All(factoryBanks, b => Assert.Equal(3, b.Depth));
            Assert.All(factoryBanks, b => Assert.NotEmpty(b.Patches));

            List<AssetNode> deviceBanks = tree.Where(n => n is DeviceNode).ToList();
            // Device banks are numbered 1 to 4, the same numbering the simulated synth uses for
            // banks A to D.
            Assert.Equal(new[] { 1, 2, 3, 4 }, deviceBanks.Select(b => b.GetBankno()));
            Assert.IsType<SynthNode>(deviceBanks[0].Parent);

            AssetNode grabber = tree.Single(n => n.IsGrabDepot);
            Assert.IsType<GrabNode>(grabber);
            AssetNode library = tree.Single(n => n is LibraryNode);
            Assert.True(library.CanAddContents);
            Assert.False(library.Locked);

            CInteropDevice synth = new CInteropDevice(IntPtr.Zero);
            foreach (Patch p in factoryBanks.SelectMany(b => b.Patches))
            {
                // Each factory patch must be exactly one whole message in the synth's format. Its
                // stored name must equal the name in its bytes once trailing spaces are trimmed.
                Assert.Equal(1, synth.IsValidPatchData(p.RawPatch, p.RawPatch.Length));
                Assert.Equal(p.Name, synth.ExtractNameFromAsset(p.RawPatch));
            }
            byte[] init = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Glob.Get().ResourceDirName, Glob.Get().InitPatchSyxFileName));
            // The init patch is checked too, because EditTests edit copies of it.
            Assert.Equal(1, synth.IsValidPatchData(init, init.Length));
        }

        [Fact]
        public void GroupsOfUnknownClassOrWithoutPermsLeaveTheRestOfTheTree()
        {
            XmlDocument doc = new XmlDocument();
            // The three children cover three cases: no Perm attribute, an unknown Class, and Perm
            // "L".
            doc.LoadXml("<ASSET_SETS><ASSET_GROUP Class=\"Root\" Name=\"Root\">" +
                "<ASSET_GROUP Class=\"Folder\" Name=\"No perms\" />" +
                "<ASSET_GROUP Class=\"Unknown\" Name=\"Skipped\" Perm=\"\" />" +
                "<ASSET_GROUP Class=\"Folder\" Name=\"Locked\" Perm=\"L\" /></ASSET_GROUP></ASSET_SETS>");
            SLDataManager sldm = new SLDataManager();
            List<AssetNode> tree = new List<AssetNode>();
            sldm.AddXmlElementToAssetTree(ref tree, null, (XmlElement)sldm.FindNode(null, Glob.Get().XmlAssetGroupTag, doc), 0);

            Assert.Equal(new[] { "Root", "No perms", "Locked" }, tree.Select(n => n.Name));
            Assert.False(tree[1].Locked);
            // The skipped group leaves no gap, so the group before it links straight to the one
            // after.
            Assert.Same(tree[2], tree[1].Sibling);
            Assert.True(tree[2].Locked);
        }

        [Fact]
        public void ShippedListsCoverEveryShippedPatch()
        {
            LoadShippedLists();
            CInteropDevice synth = new CInteropDevice(IntPtr.Zero);
            byte[] init = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Glob.Get().ResourceDirName, Glob.Get().InitPatchSyxFileName));
            // Lookup gives null for an index missing from the list, so these fail if the init
            // patch's genre or category byte has no entry.
            Assert.NotNull(CGenre.Get.Lookup(synth.ExtractGenreFromAsset(init)));
            Assert.NotNull(CCategory.Get.Lookup(synth.ExtractCategoryFromAsset(init)));
            foreach (Patch p in BuildShippedTree().SelectMany(n => n.Patches))
            {
                // The indexes read from the library file must agree with the bytes in each patch's
                // sysex.
                Assert.Equal(p.GenIx, synth.ExtractGenreFromAsset(p.RawPatch));
                Assert.Equal(p.CatIx, synth.ExtractCategoryFromAsset(p.RawPatch));
                Assert.NotNull(p.Genre);
                Assert.NotNull(p.Category);
            }
        }

        [Fact]
        public void IndexedStringsKeepDeviceIndexApartFromListPosition()
        {
            CIndexedString cis = new CIndexedString("12 Warm Pad");
            Assert.Equal(12, cis.Index);
            // The leading number becomes the index, and the test expects the rest to be kept with
            // a trailing space.
            Assert.Equal("Warm Pad ", cis.Name);

            CGenCat list = new CGenCat { LCIS = new List<CIndexedString> { new CIndexedString("5 Pad"), new CIndexedString("9 Lead") } };
            Assert.Equal(1, list.DisplayIndexOf("Lead "));
            Assert.Equal(9, list.FunctionalIndexOf("Lead "));
            // DisplayIndexOf gives the list position and FunctionalIndexOf the parsed number.
            // Names must match exactly, trailing space included, or -1 comes back.
            Assert.Equal(-1, list.FunctionalIndexOf("Lead"));
            Assert.Equal("Pad ", list.Lookup(5));
            // Lookup goes by the parsed number, not the position: 5 finds "Pad ", and 7 finds
            // nothing.
            Assert.Null(list.Lookup(7));
        }
    }
}
