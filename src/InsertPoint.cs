/*
 * Defines a tree node that carries no content: every patch operation and sysex update does
 * nothing, its tooltip is null, and it shows the plain folder icon.
 */
namespace WinLibrarian {
    public class InsertPoint : AssetNode {
        public InsertPoint () :
            base () { }

        public InsertPoint (string name, AssetNode parent, int depth) :
            base (name, parent, depth)
        { }   // InsertPoint

        public override string Tooltip {
            get {
                return null;
            }
        }   // Tooltip
        
        /// <summary>
        /// Patches given to this node are dropped, so its Patches list stays empty unless something
        /// adds to it directly.
        /// </summary>
        public override void AddPatch (Patch p) { }
        
        public override string GetClassKeyword () {
            return "InsertPoint";
        }   // GetClassKeyword
        
        public override void UpdateMetadataFromSysex () {}
        public override void UpdateSysexFromMetadata () {}
        
        public override void RemovePatchByIndex (int index) { } 
        public override void RemovePatchByUid (uint uid) { } 
        
        public override Glob.FolderIcons  GetIconType ()
        { 
            return Glob.FolderIcons.Folder ;
        }
        
        public override Glob.FolderIcons GetLockedIconType () 
        {
            return GetIconType () ;
        }

    } // InsertPoint
}
