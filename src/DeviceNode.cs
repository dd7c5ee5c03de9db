/*
 * Represents a synth bank mirrored in device flash and kept as fixed slots: adding overwrites a
 * slot, removing leaves a blank clone, and each change is pushed to flash.
 */
using System.Collections.Generic;
using System.Windows;

namespace WinLibrarian
{
    /// <summary>
    /// Synth bank
    /// </summary>
    public class DeviceNode : AssetNode
    {
        public DeviceNode()
        {
            Type = AssetType.Device;
        }

        public DeviceNode(string name, AssetNode parent, int depth) : base(name, parent, depth)
        {
            // Unlike the parameterless constructor, this one tags the node as Bank and enables
            // device sync.
            Type = AssetType.Bank;
            SyncToDevice = true;
        }

        public override string Tooltip => 
                   "This is a device bank. When the MiniNova is connected,\n" +
                   "the patches here will be synchronised to the patches in the\n" +
                   "corresponding bank in MiniNova flash memory. You may update\n" +
                   "the MiniNova patch order, and change individual name, category\n" +
                   "and genre values by dragging and editing the list entries\n";

        public override Glob.FolderIcons GetIconType() { return Glob.FolderIcons.Bank; }
        public override Glob.FolderIcons GetLockedIconType() { return Glob.FolderIcons.LockedBank; }

        public override string GetClassKeyword() { return "Device"; }

        public override void AddPatch(Patch p)
        {
            p.ParentId = Id;
            // Overwrites slot p.Index rather than appending, so the patch count stays the same.
            Patches[p.Index] = p;
            SendPatchToFlash(p);
        }

        public void SyncPatch(int progno, Patch refp)
        {
            Patch p = Patches[progno];

            p.Name = refp.Name;
            p.GenIx = refp.GenIx;
            p.CatIx = refp.CatIx;
            // A fresh array keeps this patch from sharing refp's buffer; nothing is sent to flash
            // here.
            byte[] buf = new byte[refp.RawPatch.Length];
            refp.RawPatch.CopyTo(buf, 0);
            p.RawPatch = buf;
        }

        public override void RemovePatchByIndex(int index)
        {
            // Removing slot 5, for example, leaves a blank clone with Index 5 and the old parent,
            // and writes that blank to flash.
            Patch p = CNullPatch.Clone();
            p.ParentId = Patches[index].ParentId;
            p.Index = index;
            Patches[index] = p;
            SendPatchToFlash(Patches[index]);
        }

        public override void RemovePatchByUid(uint uid)
        {
            for (int i = 0; i < Patches.Count; i++)
                if (Patches[i].Uid == uid)
                {
                    RemovePatchByIndex(i);
                    break;
                }
        }

        public override void UpdateMetadataFromSysex()
        {
            CopyToMetadataFromSysex();

            int bankno = GetBankno();
            int j = 0;
            // Program numbers come from list position j, not p.Index, so the whole bank is
            // rewritten in list order.
            foreach (Patch p in Patches)
            {
                Patch.SendToFlash(p, bankno, j++);
            }
        }

        public override void UpdateSysexFromMetadata()
        {
            CopyToSysexFromMetadata();
        }
    }
}
