/*
 * Models a user folder whose patch list has no fixed order: adding appends, and removing deletes
 * the entry so the list shrinks. It can hold patches, subfolders and banks, uses the folder icon
 * whether or not it is locked, and delegates both sysex updates to the base class helpers.
 */
namespace WinLibrarian {
    public class FolderNode : AssetNode {
        public FolderNode ()
            : base()
        {
            Type = AssetType.Folder;
        } // FolderNode

        public FolderNode(string name, AssetNode parent, int depth)
            : base(name, parent, depth)
        {
            Type = AssetType.Folder;
        } // FolderNode

        public override string Tooltip {
            get {
                string tip;
            
                tip  = "This is a \"user\" folder : folders may contain a mix\n";
                tip += "of patches, subfolders, and banks, but only patches\n";
                tip += "are shown in the ListView. Patches in folders may\n";
                tip += "sorted, and have no specific order.";
            
                return tip;
            }
        }   // Tooltip
        
        public override Glob.FolderIcons GetIconType () { 
            return Glob.FolderIcons.Folder ;
        }
        
        public override Glob.FolderIcons GetLockedIconType () { 
            return GetIconType () ;
        }
        
        public override string GetClassKeyword () { 
            return "Folder" ;
        }
        
        /// <summary>
        /// Appends at the end without changing p.Index, so Index may not match the patch's position
        /// in this list.
        /// </summary>
        public override void AddPatch (Patch p) {
            p.ParentId = Id;
            Patches.Add(p);
        }   // AddPatch
                
        /// <summary>
        /// Out-of-range indexes are ignored; a removal shifts every later patch down by one
        /// position.
        /// </summary>
        public override void RemovePatchByIndex (int index) {
            if (index >= 0 && index < Patches.Count) {
                Patches.RemoveAt (index);
            }
        }
                
        /// <summary>
        /// Removes only the first patch whose Uid matches, then stops.
        /// </summary>
        public override void RemovePatchByUid (uint uid) {
            for (int i = 0; i < Patches.Count; i++) {
                if (Patches [i].Uid == uid) {
                    Patches.RemoveAt (i);
                    break;
                }
            }
        }
                
        public override void UpdateMetadataFromSysex () {
            CopyToMetadataFromSysex () ;
        }   // UpdateMetadataFromSysex
        
        public override void UpdateSysexFromMetadata () {
            CopyToSysexFromMetadata ();
        } // UpdateSysexFromMetadata

    } // class FolderNode
}
