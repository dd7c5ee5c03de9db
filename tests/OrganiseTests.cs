/*
 * Checks how folders, banks, cloned patch lists and the paste buffer hold patches. Each made patch
 * carries a seven-byte array with its index in byte 5. That is enough for the clone test to tell a
 * shared array from a copied one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace WinLibrarian.Tests
{
    public class OrganiseTests
    {
        private static Patch MakePatch(int index, string name)
        {
            return new Patch(index, name, 0, 0) { RawPatch = new byte[] { 0xF0, 0x7D, 1, 0, 0, (byte)index, 0xF7 } };
        }

        [Fact]
        public void FolderAppendsAndRemovesByUid()
        {
            FolderNode folder = new FolderNode("Pads", null, 2);
            Patch first = MakePatch(40, "First");
            Patch second = MakePatch(3, "Second");
            folder.AddPatch(first);
            folder.AddPatch(second);
            // Patches stay in the order they were added, not sorted by index. AddPatch is expected
            // to set ParentId but keep Index at 40.
            Assert.Equal(new[] { first, second }, folder.Patches);
            Assert.Equal(folder.Id, first.ParentId);
            Assert.Equal(40, first.Index);

            folder.RemovePatchByUid(first.Uid);
            Assert.Equal(new[] { second }, folder.Patches);
        }

        [Fact]
        public void BankPutsPatchInTheSlotOfItsIndex()
        {
            BankNode bank = new BankNode("Bank", null, 2);
            // Every slot is filled first, so the count check below shows that AddPatchAt replaced
            // slot 7 rather than adding a patch.
            for (int i = 0; i < Glob.Get().NumProgsPerBank; i++)
                bank.Patches.Add(MakePatch(i, "Slot " + i));

            Patch p = MakePatch(0, "Moved");
            bank.AddPatchAt(p, 7);
            Assert.Same(p, bank.Patches[7]);
            Assert.Equal(7, p.Index);
            Assert.Equal(bank.Id, p.ParentId);

            // Index 128 is one past the last slot, 0 to 127. The test expects AddPatch to drop it
            // and leave the count at 128.
            Patch outside = MakePatch(Glob.Get().NumProgsPerBank, "Outside");
            bank.AddPatch(outside);
            Assert.Equal(Glob.Get().NumProgsPerBank, bank.Patches.Count);
            Assert.DoesNotContain(outside, bank.Patches);
        }

        [Fact]
        public void ClonedPatchesDoNotFollowTheOriginal()
        {
            FolderNode folder = new FolderNode("Source", null, 2);
            folder.AddPatch(MakePatch(0, "Lead"));
            List<Patch> clones = AssetNode.ClonePatchList(folder);

            Patch original = folder.Patches[0];
            // Byte 5 goes from 0 to 99 in the original only. The clone still reading 0 shows it
            // got its own array, besides its new uid.
            original.RawPatch[5] = 99;
            Assert.Equal("Lead", clones[0].Name);
            Assert.NotEqual(original.Uid, clones[0].Uid);
            Assert.Equal(0, clones[0].RawPatch[5]);
        }

        [Fact]
        public void PasteBufferKeepsWhatWasCutOrCopied()
        {
            CPasteBuffer buffer = new CPasteBuffer();
            Assert.True(buffer.IsEmpty);

            List<Patch> patches = new List<Patch> { MakePatch(0, "Copied") };
            buffer.Patches = patches;
            Assert.Equal(CPasteBuffer.PasteType.PatchList, buffer.Type);
            // Setting one kind of content replaces the other: the buffer keeps the list object
            // itself and clears Node, and the reverse holds below.
            Assert.Same(patches, buffer.Patches);
            Assert.Null(buffer.Node);

            FolderNode node = new FolderNode("Cut", null, 2);
            buffer.Node = node;
            Assert.Equal(CPasteBuffer.PasteType.AssetNode, buffer.Type);
            Assert.Same(node, buffer.Node);
            Assert.Null(buffer.Patches);

            buffer.Patches = new List<Patch>();
            // An empty list counts as empty, the same as a new buffer.
            Assert.True(buffer.IsEmpty);
        }
    }
}
