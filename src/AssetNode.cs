/*
 * Represents one node of the librarian's asset tree: a first-child/next-sibling tree that holds a
 * list of patches and a bit set of permission flags. Subclasses decide how patches are added,
 * removed and shown, and this base class supplies the shared tree links, flag queries, XML import,
 * patch cloning and bank-number lookup. The two sysex copy helpers move each patch's name, genre
 * and category between its raw sysex bytes and its metadata through CSysExHelper. Flags are
 * changed only through SetFlag and UnsetFlag, and ids are drawn once, at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace WinLibrarian
{
    public abstract class AssetNode {
        /// <summary>
        /// Bit values, so several permissions combine in the single ulong Flags word; for example
        /// CanAdd | CanRemove is 0b1100 = 12.
        /// </summary>
        public enum AssetPerm {
            None       = 0,
            CanDelete  = (1 << 0),      // node may be deleted
            CanModify  = (1 << 1),      // node may be modified (name/type/etc.)
            CanAdd     = (1 << 2),      // subnodes may be added to node
            CanRemove  = (1 << 3),      // subnodes may be removed [deleted] from node
            Locked     = (1 << 4),      // node contents may not be modified
            NoCopy     = (1 << 5) ,     // node contents may not be cut/copied/moved to another node
            Grabber    = (1 << 6) ,     // the node is special designated grab depot
        } ;
       
        public bool SyncToDevice {
            get {
                return _sync_to_device;
            }
            set {
                _sync_to_device = value ;
            }
        }   // SyncToDevice
       
       
        public bool CanAddContents {
            get {
                return ((Flags & (ulong)AssetPerm.CanAdd) != 0);
            }
        }   // CanAddContents
       
       
        public bool CanRemoveContents {
            get {
                return ((Flags & (ulong)AssetPerm.CanRemove) != 0);
            }
        }   // CanRemoveContents
       
       
        public bool CanModify {
            get {
                return ((Flags & (ulong)AssetPerm.CanModify) != 0);
            }
        }   // CanModify
       
        public bool CanDelete {
            get {
                return ((Flags & (ulong)AssetPerm.CanDelete) != 0);
            }
        }   // CanDelete
       
        public bool Locked {
            get {
                return ((Flags & (ulong)AssetPerm.Locked) != 0);
            }
        }   // Locked
       
       
        public bool NoCopy {
            get {
                return ((Flags & (ulong)AssetPerm.NoCopy) != 0);
            }
        }   // NoCopy
       
       
        public bool CanModifyContents {
            get {
                return !Locked ;
            }
        }   // CanModifyContents
       
       
        public bool IsGrabDepot {
            get {
                return ((Flags & (ulong)AssetPerm.Grabber) != 0);
            }
        }   // IsGrabDepot
       
        /// <summary>
        /// True only for a node that holds at least one patch and has no child nodes; an empty leaf
        /// is not terminal.
        /// </summary>
        public bool IsTerminal {
            get {
                return Patches.Count != 0 && FirstChild == null ;                
            }
        }   // IsTerminal
       
        public bool NodeIsInsert {
            get {
                return _node_is_insert ;
            }
            
            set {
                _node_is_insert = value ;
            }
        }   // NodeIsInsert

        /// <summary>
        /// Banks are excluded even when CanAdd is set, because a bank holds only its fixed list of
        /// patches.
        /// </summary>
        public bool CanAddSubfolder
        {
            get
            {
                return (CanAddContents && Type != AssetType.Bank) ;
            }
        } // CanAddSubfolder

        /// <summary>
        /// Every node gets its id here from the global generator, so ids are fixed for the node's
        /// lifetime and Id has no setter.
        /// </summary>
        public AssetNode()
        {
            _my_id = Glob.Get().IndexGenerator.Next;
            _parent = _sibling = _first_child = null;
            Name = null;
        } // AssetNode ctor

        /// <summary>
        /// Only Parent is set here; linking the node into the parent's FirstChild/Sibling chain is
        /// left to the caller.
        /// </summary>
        public AssetNode(string name, AssetNode parent, int depth)
            : this()
        {
            Parent = parent;
            Name = name;
            _level = depth;
        } // AssetNode ctor

        /// <summary>
        /// Sets the index before delegating, because subclass AddPatch methods (the bank one in
        /// particular) read p.Index to place the patch.
        /// </summary>
        public void AddPatchAt(Patch p, int index)
        {
            p.Index = index;
            AddPatch(p);
        } // AddPatchAt

        /// <summary>
        /// Clears every bit set in flag, so a combined value such as CanAdd | CanRemove clears both
        /// in one call.
        /// </summary>
        public void UnsetFlag(AssetPerm flag)
        {
            ulong mask = ~(ulong)flag;
            _flags &= mask;              // turn off given flag(s)
        } // UnsetFlag

        /// <summary>
        /// The Grabber check looks only at flags already set, so Grabber must be set before a later
        /// Locked request is stripped; if both are passed in one call, both are set.
        /// </summary>
        public void SetFlag(AssetPerm flag)
        {
            // a grab depot may not be locked
            if (((uint)Flags & (uint)AssetPerm.Grabber) != 0 &&
                ((flag & AssetPerm.Locked) != 0))
            {
                flag &= ~AssetPerm.Locked;
            }
            _flags |= (uint)flag;         // turnon given flag(s)
        } // SetFlag

        /// <summary>
        /// Creates a new <see cref="Patch"/> from an <see cref="XmlElement"/>.
        /// </summary>
        /// <param name="source">The source <see cref="XmlElement"/>.</param>
        /// <returns>A new <see cref="Patch"/> based on <paramref name="source"/>.</returns>
        public static Patch CreatePatchFromXmlElement(XmlElement source)
        {
            // A non-numeric Gen or Cat attribute makes Convert.ToInt32 throw FormatException; the
            // patch starts at index 0, and its body is the element's inner XML.
            var attr = source.Attributes;
            var name = SLDataManager.GetXmlAttributeValue(attr, "Name");
            var gen = SLDataManager.GetXmlAttributeValue(attr, "Gen");
            var cat = SLDataManager.GetXmlAttributeValue(attr, "Cat");

            return new Patch(0, name, Convert.ToInt32(gen), Convert.ToInt32(cat))
                   {
                       StringPatch = source.InnerXml
                   };
        } // CreatePatchFromXmlElement

        /// <summary>
        /// Deep-copies the raw sysex bytes so that edits to a clone do not reach the source node;
        /// only index, name, genre and category carry over, and ParentId is left for the node that
        /// receives the list.
        /// </summary>
        public static List<Patch> ClonePatchList(AssetNode node)
        {
            List<Patch> l = new List<Patch>();
            foreach (Patch p in node.Patches)
            {
                var np = new Patch(p.Index, p.Name, p.GenIx, p.CatIx);
                var rp = new byte[p.RawPatch.Length];
                p.RawPatch.CopyTo(rp, 0);
                np.RawPatch = rp;

                l.Add(np);
            }

            return l;
        } // ClonePatchList
        
        public abstract Glob.FolderIcons
        GetIconType()  ;
               
        public abstract Glob.FolderIcons
        GetLockedIconType() ;
        
        public abstract void AddPatch(Patch p) ;

        /// <summary>
        /// Appends directly to the list with the next free index (0, 1, 2, …), bypassing the
        /// subclass AddPatch, so a bank loaded this way grows in file order instead of filling
        /// preset slots.
        /// </summary>
        public void AddPatch (XmlElement source)
        {
            var p = CreatePatchFromXmlElement(source);
            p.Index = _patches.Count;
            p.ParentId = Id;
            _patches.Add(p);
        } // AddPatch (XmlElement)

        /// <summary>
        /// Returns the node's 1-based position among all of its parent's children, or -1 if it is
        /// not a bank; for example, a bank that is the third child returns 3 even if the earlier
        /// siblings are folders. A bank must have a non-null Parent.
        /// </summary>
        public int GetBankno ()
        {
            // wrt the parent, we want this nodes position
            if (Type == AssetType.Bank)
            {
                int bankno = 1;
                var anode = Parent.FirstChild;

                while (anode != null)
                {
                    if (anode.Id == Id)
                    {
                        return bankno;
                    }

                    anode = anode.Sibling;
                    bankno += 1;
                }    // while
            }    // if
            return -1;
        } // GetBankno

        /// <summary>
        /// Sends nothing for non-bank nodes; for a bank, the patch goes to that bank number at its
        /// own index.
        /// </summary>
        public bool SendPatchToFlash (Patch p)
        {
            var bankno = GetBankno ();
            if (bankno >= 0)
            {
                Patch.SendToFlash (p, bankno, p.Index);
                return true;
            }

            return false;
        } // SendPatchToFlash
        
        public abstract void RemovePatchByUid (uint uid) ;
        public abstract void RemovePatchByIndex (int index) ;
        
        public abstract string GetClassKeyword () ;

        /// <summary>
        /// Refreshes each patch's name, genre and category by reading them back out of its raw
        /// sysex bytes through a helper bound to the shared interop device.
        /// </summary>
        protected void CopyToMetadataFromSysex()
        {
            if (Patches.Count > 0)
            {
                CInteropDevice device = CInteropAccessor.Get();

                foreach (var p in Patches) {
                    var sysex = p.RawPatch ;
                    var helper = new CSysExHelper (ref sysex, ref device) ;

                    p.Name     = helper.ExtractFieldFromSysex(CSysExHelper.SysexField.Name) as string;
                    p.GenIx    = helper.Genre;
                    p.CatIx    = helper.Category;
                }
            }
        }   // CopyToMetadataFromSysex

        /// <summary>
        /// Writes metadata back into each patch's sysex and stamps its control word: the program
        /// number is its 0-based list position and the bank number comes from GetBankno, or is 0
        /// when the node is not a bank.
        /// </summary>
        protected void CopyToSysexFromMetadata()
        {
            int bankno = 0 ;
            
            if (Type == AssetType.Bank) {
                bankno = GetBankno ();
            }
            
            if (Patches.Count > 0) {
                CInteropDevice device = CInteropAccessor.Get();

                int cnt = 0;
                foreach (var p in Patches) {
                    var sysex = p.RawPatch ;
                    var helper = new CSysExHelper (ref sysex, ref device) ;
                    
                    helper.Genre = p.GenIx;
                    helper.Category = p.CatIx;
                    helper.Name = p.Name;
                    helper.ProgNo = cnt++ ;
                    helper.BankNo  = bankno ;
                    
                    // The setters above change only the helper's fields for bank and program; this
                    // call packs them into the control word and writes it into the sysex.
                    helper.SetControlDataInSysex ();
                }
            }
        }   // CopyToSysexFromMetadata

        public abstract void UpdateMetadataFromSysex() ;
        public abstract void UpdateSysexFromMetadata() ;

        public abstract string Tooltip {
            get ; 
        }
        
        string _name;
        string _content = "";
        AssetNode _parent;
        AssetNode _sibling;
        AssetNode _first_child;
        /// <summary>
        /// Permission bits from AssetPerm; they can be changed only through SetFlag and UnsetFlag.
        /// </summary>
        ulong _flags;
        int _level;
        /// <summary>
        /// Defaults to Generic; each subclass constructor overwrites this with its own type.
        /// </summary>
        AssetType _type = AssetType.Generic;
        List<Patch> _patches = new List<Patch>();
        uint _my_id;

        bool _sync_to_device;
        bool _node_is_insert ;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }   // Name

        public string Content
        {
            get { return _content; }
            set { _content = value; }
        } // Content

        public AssetNode FirstChild
        {
            get { return _first_child; }
            set { _first_child = value; }
        } // FirstChild

        public AssetNode Parent
        {
            get { return _parent; }
            set { _parent = value; }
        } // Parent

        public AssetNode Sibling
        {
            get { return _sibling; }
            set { _sibling = value; }
        } // Sibling

        public ulong Flags
        {
            get { return _flags; }
        } // Flags

        public uint Id
        {
            get { return _my_id; }
        } // Id

        public AssetType Type
        {
            get { return _type; }
            set { _type = value; }
        } // Type

        public int Depth
        {
            get { return _level; }
            set { _level = value; }
        } // Depth

        public List<Patch> Patches
        {
            get { return _patches; }
        } // Patches
    } // AssetNode
}
