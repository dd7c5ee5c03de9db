/*
 * Models a synth bank whose patch list mirrors MiniNova flash. Adding or removing a patch replaces
 * the entry at its slot and writes that slot to flash at once, so the list keeps its positions.
 * SyncPatch updates a slot without writing to flash, and UpdateMetadataFromSysex rewrites all
 * slots.
 */
using System;
using System.Windows.Controls;

namespace WinLibrarian {
    public class DeviceNode : AssetNode {

        public DeviceNode() {
            Type = AssetType.Device;
        }

        public DeviceNode( string name, AssetNode parent, int depth )
            : base( name, parent, depth ) {
            // Unlike the parameterless constructor, this one sets the type to Bank and marks the
            // node to sync with the device.
            Type = AssetType.Bank;
            SyncToDevice = true;
        }

        public override string Tooltip {
            get {
                string _s = "This is a device bank. When the MiniNova is connected,\n";
                _s += "the patches here will be synchronised to the patches in the\n";
                _s += "corresponding bank in MiniNova flash memory. You may update\n";
                _s += "the MiniNova patch order, and change individual name, category\n";
                _s += "and genre values by dragging and editing the list entries\n";
                return _s;
            }
        }

        public override Glob.FolderIcons GetIconType() {
            return Glob.FolderIcons.Bank;
        }

        public override Glob.FolderIcons GetLockedIconType() {
            return Glob.FolderIcons.LockedBank;
        }

        public override string GetClassKeyword() {
            return "Device";
        }

        /// <summary>
        /// Write the patch back to Flash ROM.
        /// </summary>
        public override void AddPatch( Patch p ) {
            p.ParentId = Id;
            // This overwrites the slot at p.Index, so that index must already exist in Patches.
            Patches[ p.Index ] = p;
            SendPatchToFlash( p );
        }


        public void SyncPatch( int progno, Patch refp ) {
            Patch p = Patches[ progno ];
            p.Name = refp.Name;
            p.GenIx = refp.GenIx;
            p.CatIx = refp.CatIx;
            // A fresh copy keeps later changes to refp's buffer out of this slot.
            byte[] b = new byte[ refp.RawPatch.Length ];
            refp.RawPatch.CopyTo( b, 0 );
            p.RawPatch = b;
        }

        public override void RemovePatchByIndex( int index ) {
            // An empty patch fills the slot instead of removing it, keeping the parent id and
            // index so the other patches keep their positions.
            Patch p = CNullPatch.Clone();
            p.ParentId = Patches[ index ].ParentId;
            p.Index = index;
            Patches[ index ] = p;
            SendPatchToFlash( Patches[ index ] );
        }

        public override void RemovePatchByUid( uint uid ) {
            for ( int i = 0; i < Patches.Count; i++ ) {
                // Only the first match is cleared; with no match nothing changes and nothing is
                // sent.
                if ( Patches[ i ].Uid == uid ) {
                    RemovePatchByIndex( i );
                    return;
                }
            }
        }

        public override void UpdateMetadataFromSysex() {
            CopyToMetadataFromSysex();
            int tgtbank = GetBankno();
            int ix = 0;
            // Patches go to sequential program numbers, so the third entry is written to program 2
            // of tgtbank.
            foreach ( Patch pxx in this.Patches ) {
                // copy without inserting, just send to flash:
                Patch.SendToFlash( pxx, tgtbank, ix++ );
            }
        }

        public override void UpdateSysexFromMetadata() {
            CopyToSysexFromMetadata();
        }
    }
}
