/*
 * Defines the folder standing for the connected synth, a FolderNode that supplies tooltip, icon
 * and class keyword and delegates both sysex/metadata updates to inherited helpers.
 */
using System.Windows;

namespace WinLibrarian
{
    internal class SynthNode : FolderNode
    {
        public SynthNode()
        {
        }

        /// <summary>
        /// Name, parent and depth go straight to the FolderNode base constructor.
        /// </summary>
        public SynthNode(string name, AssetNode parent, int depth) : base(name, parent, depth)
        {
        }

        public override string Tooltip =>
                   "This special folder represents your MiniNova.\n" +
                   "Whenever you drag a sound or a bank onto the banks in here,\n" +
                   "(or use the menu \"Send to Synth\" command), your MiniNova\n" +
                   "will be updated. SImilarly, whenever you connect your MiniNova,\n" +
                   "the banks below will be synchronised.";

        public override Glob.FolderIcons GetIconType() { return Glob.FolderIcons.Synth; }
        /// <summary>
        /// Unlike the other folder nodes, which reuse their normal icon, a locked synth folder
        /// shows a padlock.
        /// </summary>
        public override Glob.FolderIcons GetLockedIconType() { return Glob.FolderIcons.Padlock; }

        public override string GetClassKeyword() { return "Synth"; }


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
