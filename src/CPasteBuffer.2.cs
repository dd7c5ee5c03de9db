/*
 * Holds one clipboard item, either a list of Patch objects or an AssetNode, tagged by a PasteType
 * so readers get it back only under the type it was stored as.
 */
using System;
using System.Collections.Generic;

namespace WinLibrarian
{
    public class CPasteBuffer
    {
        public enum PasteType { PatchList, AssetNode, None }
        private object _pasteObject;
        private PasteType _type = PasteType.None;
        /// <summary>
        /// Empty when untagged or when the stored object is null.
        /// </summary>
        public bool IsEmpty { get { return _type == PasteType.None || _pasteObject == null; } }

        public CPasteBuffer() { Reset(); }

        public PasteType Type { get { return _type; } set { _type = value; } }
        /// <summary>
        /// Setting this directly leaves Type unchanged, so the caller must keep the tag matching
        /// the object.
        /// </summary>
        public object PasteObject { get { return _pasteObject; } set { _pasteObject = value; } }

        // friendly type getter and setter
        public List<Patch> Patches
        {
            get
            {
                if (Type == PasteType.PatchList)
                    return PasteObject as List<Patch>;
                else return null;
            }
            set
            {
                _pasteObject = value;
                if (value == null)
                    _type = PasteType.None;
                else
                {
                    // An empty list is still stored but tagged None, so IsEmpty reports true and
                    // the getter returns null.
                    if (value.Count > 0)
                    {
                        _type = PasteType.PatchList;
                    }
                    else _type = PasteType.None;
                }
            }
        }
        // friendly node getter and setter setter
        public AssetNode Node
        {
            get
            {
                // A mismatched tag or object type yields null rather than an exception.
                if (Type == PasteType.AssetNode)
                    return PasteObject as AssetNode;
                else return null;
            }
            set
            {
                _pasteObject = value;
                if (value == null)
                    _type = PasteType.None;
                else
                    _type = PasteType.AssetNode;
            }
        }

        public void Reset()
        {
            _pasteObject = null;
            Type = PasteType.None;
        }


    }
}
