/*
 * Models a bank: a fixed, index-ordered set of patch slots in which adding a patch replaces a slot
 * and removing one puts a copy of the null patch in its place, so the list length never changes.
 * Banks under a FactoryNode show the locked icon and a factory tooltip, and both sysex updates
 * delegate to the base class copy helpers.
 */
namespace WinLibrarian {
    public class BankNode : AssetNode {
        public BankNode ()
            : base()
        {
            Type = AssetType.Bank;
        } // BankNode

        public BankNode(string name, AssetNode parent, int depth)
            : base(name, parent, depth)
        {
            Type = AssetType.Bank;
        } // BankNode

        public override string Tooltip {
            get {
                string tip;
            
                if (Parent is FactoryNode) {
                    tip  =  "This is a factory bank (non-modifiable), containing the\n";
                    tip +=  "patches originally installed on an MiniNova bank\n";
                }
                else {
                    tip  = "This is a bank, containing a set of patches assembled\n";
                    tip += "by the user\n";
                }
            
                tip += "A bank is an ordered list of 128 patches.\n";
                tip += "Banks are always sorted by index, and \"deleting\"\n";
                tip += "a patch will replace it with the default patch\n";
                tip += "Banks may not contain subfolders";

                return tip;
            }
        }   // Tooltip 
        
        public override Glob.FolderIcons  GetIconType () {
            // Banks whose parent is a FactoryNode always show the locked icon; a null parent fails
            // the `is` test and gets the normal icon.
            if (Parent != null &&  Parent is FactoryNode) {
                return GetLockedIconType ();
            }
            else {
                return Glob.FolderIcons.Bank ;
            }
        } // GetIconType
        
        public override Glob.FolderIcons GetLockedIconType ()
        {
            return Glob.FolderIcons.LockedBank ;
        } // GetLockedIconType
        
        
        public override string GetClassKeyword () {
            return "Bank";
        }   // GetClassKeyword
        
        /// <summary>
        /// Replaces an existing slot, so the list must already hold an entry at ix. Indexes outside
        /// 0..NumProgsPerBank-1 are ignored silently.
        /// </summary>
        public override void AddPatch (Patch p) {
            var ix = p.Index;
            if (ix >= 0 && ix < Glob.Get ().NumProgsPerBank) {
                p.ParentId = Id;
                Patches [ix] = p;
            }
        }   // AddPatch
        
        /// <summary>
        /// Keeps the slot count fixed by substituting a clone of the null patch, which keeps the
        /// old ParentId and index. There is no bounds check, so index must be a valid slot.
        /// </summary>
        public override void RemovePatchByIndex (int index) {
            Patch  p = CNullPatch.Clone();
                        
            p.ParentId = this.Patches [index].ParentId;
            p.Index = index;
            this.Patches [index] = p;
        }
        
        /// <summary>
        /// Only the first patch whose Uid matches is reset; any later duplicates stay in place.
        /// </summary>
        public override void RemovePatchByUid (uint uid) {
            for (int i = 0; i < Patches.Count; i++) {
                if (Patches [i].Uid == uid) {
                    RemovePatchByIndex (i);
                    break;
                }
            }
        }
                
        public override void UpdateMetadataFromSysex () {
            CopyToMetadataFromSysex () ;
        } // UpdateMetadataFromSysex
        
        public override void UpdateSysexFromMetadata () {
            CopyToSysexFromMetadata () ;
        } // UpdateSysexFromMetadata
    } // class BankNode
}
