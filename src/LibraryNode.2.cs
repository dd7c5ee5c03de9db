/*
 * Represents the user's library folder as a FolderNode variant that supplies its own tooltip,
 * Library icon and keyword. It passes both sysex and metadata updates straight to the base copy
 * routines and adds no permissions of its own.
 */
using System.Windows.Controls;

namespace WinLibrarian {
    class LibraryNode : FolderNode {
        public LibraryNode() {
        }

        public LibraryNode( string name, AssetNode parent, int depth )
            : base( name, parent, depth ) {
        }

        public override string Tooltip {
            get {
                string _s = "This is the library folder in which you can create\n";
                _s += "and organize your own collections of subfolders, banks\n";
                _s += "and patches. To create folders and banks, use the toolbar\n";
                _s += "buttons, or the context-menu commands (right-click). Then\n";
                _s += "grab, copy or drag patches from the MiniNova banks, the \"Grab\"\n";
                _s += "folder or other folders and banks to create your own\n";
                _s += "performance banks and sound folders";
                return _s;
            }
        }

        public override Glob.FolderIcons GetIconType() {
            return Glob.FolderIcons.Library;
        }

        public override Glob.FolderIcons GetLockedIconType() {
            // Locking does not change the icon; the Library icon is returned in both states.
            return GetIconType();
        }

        public override string GetClassKeyword() {
            return "Library";
        }

        public override void UpdateMetadataFromSysex() {
            // No patches are sent to flash here, unlike a device bank, which writes every slot
            // after this copy.
            CopyToMetadataFromSysex();
        }

        public override void UpdateSysexFromMetadata() {
            CopyToSysexFromMetadata();
        }
    }
}
