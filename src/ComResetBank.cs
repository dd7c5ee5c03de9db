/*
 * Resets one bank as an undoable command. The constructor records the bank number and a
 * Patch.Duplicate of each patch in the bank. Execute calls RemovePatchByIndex for each recorded
 * slot and, for a device bank, flashes whatever patch then sits in that slot. Undo refills the
 * bank with the saved patches in list order and flashes each at its own Index.
 */
using System;
using System.Windows;
using System.Collections.Generic;

//=====================================================================================
// Reset one bank 
//=====================================================================================
namespace WinLibrarian
{
    public class ComResetBank : UndoableCommand
    {
        // FIELDS
        //-------------------------------------------------------------
        int _BankNo = 1;
        AssetCollection _Dataset;
        static string _text = "reset bank";
        List<Patch> _OriginalPatchlist = new List<Patch>();
        AssetNode _TargetNode;
        public override string Text
        {
            get { return _text; }
        }

        // CONSTRUCTOR
        //------------------------------------------------------------
        public ComResetBank(
            AssetNode bank, ref AssetCollection dataset
        )
        {
            _TargetNode = bank;
            _Dataset = dataset;
            // Read once here; every flash write in Execute and Undo uses this number.
            _BankNo = bank.GetBankno();

            // Create a patchlist copy of the original bank in case we want to undo the action
            Patch copyPatch;
            // The saved list is built at construction, so Undo restores the patches recorded then,
            // not those present when Execute runs.
            foreach (Patch patch in bank.Patches)
            {
                copyPatch = Patch.Duplicate(patch);
                _OriginalPatchlist.Add(copyPatch);
            }
        }

        //------------------------------------------------------------
        public override void Execute()
        {
            // Runs over the count recorded at construction.
            for (int i = 0; i < _OriginalPatchlist.Count; ++i)
            {
                _TargetNode.RemovePatchByIndex(i);
                if(_TargetNode is DeviceNode)
                {
                    Patch.SendToFlash(_TargetNode.Patches[i], _BankNo, i);
                }
            }
            _Dataset.Refresh();
        }

        //------------------------------------------------------------
        public override void Undo()
        {
            // The bank is cleared and refilled with the same saved patch objects on every Undo.
            _TargetNode.Patches.Clear();
            foreach (Patch patch in _OriginalPatchlist)
            {
                _TargetNode.Patches.Add(patch);
                if (_TargetNode is DeviceNode)
                {
                    Patch.SendToFlash(patch, _BankNo, patch.Index);
                }
            }
            _Dataset.Refresh();
        }

        // General handling for all edits
        //------------------------------------------------------------
        public override void Redo()
        {
            Execute();
        }
    }

}
