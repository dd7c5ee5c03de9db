/*
 * Represents the folder of factory patch banks as a FolderNode variant that differs only in
 * tooltip, icon and keyword. It hands both sync directions to the base copy routines.
 */
using System.Windows.Controls;

namespace WinLibrarian {
    class FactoryNode : FolderNode {
        public FactoryNode() {
        }

        public FactoryNode( string name, AssetNode parent, int depth )
            : base( name, parent, depth ) {
        }

        public override string Tooltip {
            get {
                string _s = "This folder contains all the factory patch banks.\n";
                _s += "If you want to restore them to the synth, drag them\n";
                _s += "onto the banks in \"My MiniNova\" or right-click and\n";
                _s += "use the SendToSynth command. The banks and patches can\n";
                _s += "not be modified.";
                return _s;
            }
        }

        public override Glob.FolderIcons GetIconType() {
            return Glob.FolderIcons.Factory;
        }

        public override Glob.FolderIcons GetLockedIconType() {
            // Locking keeps the Factory icon, so this folder has no separate locked look.
            return GetIconType();
        }

        public override string GetClassKeyword() {
            return "Factory";
        }


        public override void UpdateMetadataFromSysex() {
            // Only the base metadata copy runs here; no patch is sent to the synth.
            CopyToMetadataFromSysex();
        }

        public override void UpdateSysexFromMetadata() {
            CopyToSysexFromMetadata();
        }
    }
}
