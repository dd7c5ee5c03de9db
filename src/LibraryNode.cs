/*
 * Defines the user library folder in the asset tree, a FolderNode whose own code only sets its
 * tooltip, icon and class keyword; sysex-to-metadata and metadata-to-sysex updates both go to the
 * inherited copy helpers.
 */
using System.Windows.Threading;
using System.Windows;

namespace WinLibrarian
{
    internal class LibraryNode : FolderNode
    {
        public LibraryNode()
        {
        }

        /// <summary>
        /// Name, parent and depth are handled entirely by the FolderNode base constructor.
        /// </summary>
        public LibraryNode(string name, AssetNode parent, int depth) : base(name, parent, depth)
        {
        }

        public override string Tooltip =>
            "This is the library folder in which you can create\n" +
            "and organize your own collections of subfolders, banks\n" +
            "and patches. To create folders and banks, use the toolbar\n" +
            "buttons, or the context-menu commands (right-click). Then\n" +
            "grab, copy or drag patches from the MiniNova banks, the \"Grab\"\n" +
            "folder or other folders and banks to create your own\n" +
            "performance banks and sound folders";

        public override Glob.FolderIcons GetIconType() { return Glob.FolderIcons.Library; }
        /// <summary>
        /// Returning the normal icon means a locked library folder looks the same as an unlocked
        /// one.
        /// </summary>
        public override Glob.FolderIcons GetLockedIconType() {return GetIconType(); }
        public override string GetClassKeyword() { return "Library"; }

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
