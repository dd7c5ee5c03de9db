/*
 * Represents the node for the connected MiniNova as a FolderNode variant with its own tooltip,
 * icon and keyword. It passes sync calls to the base copy routines and writes nothing to the
 * device itself.
 */
using System.Windows.Controls;

namespace WinLibrarian {
    class SynthNode : FolderNode {
        public SynthNode() {
        }

        public SynthNode( string name, AssetNode parent, int depth )
            : base( name, parent, depth ) {
        }

        public override string Tooltip {
            get {
                string _s = "This special folder represents your MiniNova.\n";
                _s += "Whenever you drag a sound or a bank onto the banks in here,\n";
                _s += "(or use the menu \"Send to Synth\" command), your MiniNova\n";
                _s += "will be updated. SImilarly, whenever you connect your MiniNova,\n";
                _s += "the banks below will be synchronised.";
                return _s;
            }
        }

        public override Glob.FolderIcons GetIconType() {
            return Glob.FolderIcons.Synth;
        }

        public override Glob.FolderIcons GetLockedIconType() {
            // Unlike the other folder nodes here, a locked synth node shows a padlock instead of
            // its normal Synth icon.
            return Glob.FolderIcons.Padlock;
        }

        public override string GetClassKeyword() {
            return "Synth";
        }

        public override void UpdateMetadataFromSysex() {
            // This copies metadata only; no patch goes to flash from this node.
            CopyToMetadataFromSysex();
        }

        public override void UpdateSysexFromMetadata() {
            CopyToSysexFromMetadata();
        }
    }
}
