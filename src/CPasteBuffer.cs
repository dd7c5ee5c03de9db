/*
 * Holds one cut or copied item together with a tag that says what it is. The Patches and Node
 * setters store the object and set the tag together. Their getters return the object only when the
 * tag matches, and null otherwise. The untyped Type and PasteObject setters change one half alone,
 * so IsEmpty checks both halves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WinLibrarian
{
    /// <summary>
    /// Class that keeps track of things that are being cut/copied/pasted during
    /// editing sessions. 
    /// </summary>
    public class CPasteBuffer
    {
        private object _pasteObject;
        /// <summary>
        /// Set explicitly because PatchList, not None, is the enum's zero value.
        /// </summary>
        private PasteType _type = PasteType.None;

        /// <summary>
        /// Initializes a new instance of the CPasteBuffer type.
        /// </summary>
        public CPasteBuffer()
        {
            this.Reset();
        }


        /// <summary>
        /// Gets or sets the type of contents in the paste buffer.
        /// </summary>
        public PasteType Type
        {
            get
            {
                return this._type;
            }
            set
            {
                this._type = value;
            }
        }

        /// <summary>
        /// Gets or sets the contents currently in the paste buffer
        /// </summary>
        public Object PasteObject
        {
            get
            {
                return this._pasteObject;
            }
            set
            {
                this._pasteObject = value;
            }
        }

        public Boolean IsEmpty
        {
            get
            {
                // Either condition is enough. For example, Type set to AssetNode with no object
                // still counts as empty.
                return (this._type == PasteType.None) || (this._pasteObject == null);
            }
        }

        public List<Patch> Patches
        {
            get
            {
                if (this.Type == PasteType.PatchList)
                {
                    // The as cast gives null if the stored object is not actually a List<Patch>,
                    // for example after PasteObject was assigned directly.
                    return this.PasteObject as List<Patch>;
                }
                return null;
            }
            set
            {
                this.PasteObject = value;
                // An empty list is stored but tagged None. So after Patches = new List<Patch>(),
                // IsEmpty is true and the Patches getter returns null.
                if ((value == null) || ((value != null) && (value.Count <= 0)))
                {
                    this._type = PasteType.None;
                }
                else
                {
                    this._type = PasteType.PatchList;
                }
            }
        }

        public AssetNode Node
        {
            get
            {
                if (this.Type == PasteType.AssetNode)
                {
                    return this.PasteObject as AssetNode;
                }
                return null;
            }
            set
            {
                this.PasteObject = value;
                // Unlike Patches, there is no size check here: any non-null node is tagged
                // AssetNode.
                if (value == null)
                {
                    this._type = PasteType.None;
                }
                else
                {
                    this._type = PasteType.AssetNode;
                }
            }
        }

        public void Reset()
        {
            this._pasteObject = null;
            this.Type = PasteType.None;
        }

        public enum PasteType
        {
            PatchList,
            AssetNode,
            /// <summary>
            /// Declared last, so default(PasteType) is PatchList.
            /// </summary>
            None
        }
    }
}
