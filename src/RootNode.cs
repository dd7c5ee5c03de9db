/*
 * Defines the top folder of the asset tree, a FolderNode that supplies its tooltip, root icon and
 * the class keyword "Root", and routes both sysex/metadata updates to the inherited copy helpers.
 */
using System.Windows.Threading;
using System.Windows;

namespace WinLibrarian
{
    internal class RootNode : FolderNode
    {
        public RootNode()
        {
        }

        /// <summary>
        /// All setup is done by the FolderNode base constructor.
        /// </summary>
        public RootNode(string name, AssetNode parent, int depth) : base(name, parent, depth)
        {
        }

        public override string Tooltip =>
            "This is the \"root\" of your library. Select it to display\n" +
            "all the patches on your computer and on your MiniNova.\n" +
            "The list (left) displays all the patches in this folder,\n" +
            "and in all subfolders so you can browse them easily.\n\n" +
            "Tip use the seach box and menu \"locate\" command to find\n" +
            "specific patches";

        public override Glob.FolderIcons GetIconType() { return Glob.FolderIcons.Root; }
        /// <summary>
        /// No separate locked icon exists for the root; the normal one is reused.
        /// </summary>
        public override Glob.FolderIcons GetLockedIconType() {return GetIconType(); }

        public override string GetClassKeyword() { return "Root"; }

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
