/*
 * Defines the folder that receives grabbed sounds: a FolderNode tagged with the Grabber permission
 * flag, which otherwise only supplies tooltip, icon and class keyword and delegates sysex/metadata
 * conversion to inherited helpers.
 */
using System.Windows.Threading;
using System.Windows;

namespace WinLibrarian
{
    internal class GrabNode : FolderNode
    {
        public GrabNode()
        {
            // Both constructors set the Grabber flag, so the tag is present whichever way the node
            // is built.
            SetFlag(AssetNode.AssetPerm.Grabber); // Tag as a grabber
        }

        public GrabNode(string name, AssetNode parent, int depth) : base(name, parent, depth)
        {
            SetFlag(AssetNode.AssetPerm.Grabber); // Tag as a grabber
        }

        public override string Tooltip =>
            "This is the folder where patches are sent by default when\n" +
            "you \"Grab\" the MiniNova active sound. You may cut/delete/drag\n" +
            "patches from here to other folders and banks, but you may not\n" +
            "paste or drag patches or subfolders or banks into this folder.";

        public override Glob.FolderIcons GetIconType() { return Glob.FolderIcons.GrabFolder; }
        /// <summary>
        /// The locked state shows the same grab-folder icon.
        /// </summary>
        public override Glob.FolderIcons GetLockedIconType() { return GetIconType();}
        public override string GetClassKeyword() { return "Grabber"; }

        public override void UpdateMetadataFromSysex()
        {
            CopyToMetadataFromSysex();
        }

        public override void UpdateSysexFromMetadata()
        {
            CopyToSysexFromMetadata();
        }
    }

}
