/*
 * Defines the tree node for the folder holding the patches kept on the PC. It reuses FolderNode
 * behaviour and changes only its tooltip text, icon choice and keyword. Both sysex and metadata
 * updates are forwarded to the base copy routines.
 */
using System.Windows.Controls;

namespace WinLibrarian {
    class ComputerNode : FolderNode {
        public ComputerNode() {
        }

        public ComputerNode( string name, AssetNode parent, int depth )
            : base( name, parent, depth ) {
        }

        public override string Tooltip {
            get {
                string _s = "This folder contains all the MiniNova patches on your PC,\n";
                _s += "including back-ups of the factory presets and any other\n";
                _s += "folders, banks and patches you have created and saved.\n";
                return _s;
            }
        }

        public override Glob.FolderIcons GetIconType() {
            return Glob.FolderIcons.Computer;
        }

        public override Glob.FolderIcons GetLockedIconType() {
            // The locked state shows the same Computer icon, so locking gives no visual change for
            // this node.
            return GetIconType();
        }

        public override string GetClassKeyword() {
            return "Computer";
        }

        public override void UpdateMetadataFromSysex() {
            CopyToMetadataFromSysex();
        }

        public override void UpdateSysexFromMetadata() {
            CopyToSysexFromMetadata();
        }
    }
}
