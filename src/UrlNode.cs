/*
 * Represents a plain file-path entry that holds patches in an ordinary growing list, unlike the
 * slot-based device bank: adding appends and removing shrinks the list, with no flash writes.
 */
using System;
using System.Windows;

namespace WinLibrarian
{
    /// <summary>
    /// Simple file path
    /// </summary>
    internal class UrlNode : AssetNode
    {
        public UrlNode()
        {
            Type = AssetType.Url;
        }

        public UrlNode(string name, AssetNode parent, int depth) : base(name, parent, depth)
        {
            Type = AssetType.Url;
        }

        public override string Tooltip => null;

        public override Glob.FolderIcons GetIconType() { return Glob.FolderIcons.Url; }
        public override Glob.FolderIcons GetLockedIconType() { return GetIconType();}

        public override string GetClassKeyword() { return "Url"; }

        public override void AddPatch(Patch p)
        {
            // The patch is re-parented to this node before it is appended at the end.
            p.ParentId = Id;
            Patches.Add(p);
        }

        public override void RemovePatchByIndex(int index)
        {
            // Out-of-range indexes, including negatives, are silently ignored.
            if (index >= 0 && index < Patches.Count)
            {
                Patches.RemoveAt(index);
            }
        }

        public override void RemovePatchByUid(uint uid)
        {
            for (int i = 0; i < Patches.Count; i++)
            {
                if (Patches[i].Uid == uid)
                {
                    Patches.RemoveAt(i);
                    break;
                }
            }
        }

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
