/*
 * Represents the top of the asset tree as a FolderNode variant with its own tooltip, Root icon and
 * keyword. The sync methods only call the base copy routines.
 */
using System.Windows.Controls;

namespace WinLibrarian {
    class RootNode : FolderNode {
        public RootNode() {
        }

        public RootNode( string name, AssetNode parent, int depth )
            : base( name, parent, depth ) {
        }

        public override string Tooltip {
            get {
                string _s = "This is the \"root\" of your library. Select it to display\n";
                _s += "all the patches on your computer and on your MiniNova.\n";
                _s += "The list (left) displays all the patches in this folder,\n";
                // The double newline leaves a blank line in the tooltip before the tip text.
                _s += "and in all subfolders so you can browse them easily.\n\n";
                _s += "Tip use the seach box and menu \"locate\" command to find\n";
                _s += "specific patches";
                return _s;
            }
        }

        public override Glob.FolderIcons GetIconType() {
            return Glob.FolderIcons.Root;
        }

        public override Glob.FolderIcons GetLockedIconType() {
            // The Root icon stands for both the locked and unlocked states.
            return GetIconType();
        }

        public override string GetClassKeyword() {
            return "Root";
        }

        public override void UpdateMetadataFromSysex() {
            // Only metadata is copied; nothing is written to the device.
            CopyToMetadataFromSysex();
        }

        public override void UpdateSysexFromMetadata() {
            CopyToSysexFromMetadata();
        }
    }
}
