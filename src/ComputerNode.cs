/*
 * Defines the tree folder for patches stored on the computer, a FolderNode that only supplies its
 * tooltip text, icon choice and class keyword and hands both sysex/metadata conversions to
 * inherited helpers.
 */
using System.Windows.Threading;
using System.Windows;

namespace WinLibrarian
{
    internal class ComputerNode : FolderNode
    {
        public ComputerNode()
        {
        }

        public ComputerNode(string name, AssetNode parent, int depth) : base(name, parent, depth)
        {
        }

        public override string Tooltip =>
            "This folder contains all the MiniNova patches on your PC,\n" +
            "including back-ups of the factory presets and any other\n" +
            "folders, banks and patches you have created and saved.\n";

        public override Glob.FolderIcons GetIconType() { return Glob.FolderIcons.Computer; }
        /// <summary>
        /// The locked state reuses the normal computer icon, so locking does not change how this
        /// folder looks.
        /// </summary>
        public override Glob.FolderIcons GetLockedIconType() { return GetIconType();}
        public override string GetClassKeyword() { return "Computer"; }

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
