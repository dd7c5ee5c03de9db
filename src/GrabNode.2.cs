/*
 * Represents the folder that receives grabbed sounds. Both constructors set the Grabber permission
 * flag, which sets this folder apart from the other FolderNode variants besides its tooltip, icon
 * and keyword.
 */
using System.Windows.Controls;

namespace WinLibrarian {
    class GrabNode : FolderNode {
        public GrabNode() {
            // The flag is set in each constructor so a node has it however it is created.
            SetFlag( AssetPerm.Grabber );
        }

        public GrabNode( string name, AssetNode parent, int depth )
            : base( name, parent, depth ) {
            SetFlag( AssetPerm.Grabber );
        }

        public override string Tooltip {
            get {
                string _s = "This is the folder where patches are sent by default when\n";
                _s += "you \"Grab\" the MiniNova active sound. You may cut/delete/drag\n";
                _s += "patches from here to other folders and banks, but you may not\n";
                _s += "paste or drag patches or subfolders or banks into this folder.";
                return _s;
            }
        }

        public override Glob.FolderIcons GetIconType() {
            return Glob.FolderIcons.GrabFolder;
        }

        public override Glob.FolderIcons GetLockedIconType() {
            // The grab folder icon is also used when the folder is locked.
            return GetIconType();
        }

        public override string GetClassKeyword() {
            return "Grabber";
        }

        public override void UpdateMetadataFromSysex() {
            CopyToMetadataFromSysex();
        }

        public override void UpdateSysexFromMetadata() {
            CopyToSysexFromMetadata();
        }
    }
}
