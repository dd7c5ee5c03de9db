/*
 * Defines the tree folder that groups the factory patch banks, a FolderNode supplying its tooltip,
 * icon and class keyword and passing both sysex/metadata conversions to inherited helpers.
 */
using System.Windows.Threading;
using System.Windows;

namespace WinLibrarian
{
    internal class FactoryNode : FolderNode
    {
        /// <summary>
        /// Creates a node with no name, parent or depth set here.
        /// </summary>
        public FactoryNode()
        {
        }

        public FactoryNode(string name, AssetNode parent, int depth) : base(name, parent, depth)
        {
        }

        public override string Tooltip =>
            "This folder contains all the factory patch banks.\n" +
            "If you want to restore them to the synth, drag them\n" +
            "onto the banks in \"My MiniNova\" or right-click and\n" +
            "use the SendToSynth command. The banks and patches can\n" +
            "not be modified.";

        public override Glob.FolderIcons GetIconType() { return Glob.FolderIcons.Factory; }
        /// <summary>
        /// Locking leaves the factory icon unchanged, since the locked icon is the same as the
        /// normal one.
        /// </summary>
        public override Glob.FolderIcons GetLockedIconType() { return GetIconType();}
        public override string GetClassKeyword() { return "Factory"; }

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
