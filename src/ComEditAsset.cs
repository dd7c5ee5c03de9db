/*
 * Undoable commands that edit library assets: a patch's category, genre or name, a tree node's
 * name, and a patch's slot within its bank. Each command records the target and its previous value
 * in the constructor, and Execute applies the new value. The patch commands undo by swapping the
 * stored old and new values, running Execute, and swapping back, so a later Redo applies the new
 * value again. For a patch in a DeviceNode, Execute also writes the patch to flash, and if it is
 * the device's active patch, first sends its name, genre and category.
 */
using System;
using System.Text;
using System.Linq;
using System.Windows;

namespace WinLibrarian
{
    //=====================================================================================
    // Category Change Command
    //=====================================================================================
    public class ComChangePatchCategory : UndoableCommand
    {
        // FIELDS
        //-------------------------------------------------------------
        private Patch _TargetPatch;
        private AssetCollection _Dataset;

        /// <summary>
        /// Category index for the new text, and the one the patch held when the command was built;
        /// Undo exchanges them around Execute.
        /// </summary>
        private int _CatIx;
        private int _PrevCatix;

        private AssetNode _Parent;

        static string _text = "change category";
        public override string Text
        {
            get { return _text; }
        }

        // CONSTRUCTOR
        //------------------------------------------------------------
        public ComChangePatchCategory(
            ref Patch p, string text, ref AssetCollection dataset
        )
        {
            _TargetPatch = p;
            _Dataset = dataset;
            // The text becomes an index here, once. A null patch leaves _PrevCatix at zero and
            // _Parent null, and Execute then does nothing.
            _CatIx = CCategory.Get.FunctionalIndexOf(text);
            if (p != null)
            {
                _PrevCatix = p.CatIx;
                _Parent = _Dataset.FindAssetNodeById(p.ParentId);
            }
        }

        //------------------------------------------------------------
        public override void Execute()
        {
            if (_TargetPatch != null)
            {
                _TargetPatch.CatIx = _CatIx;
                // Patches under other node types change only in memory; patches in a device node
                // are mirrored to the hardware.
                if (_Parent is DeviceNode)
                {
                    // The test subtracts one from _CurrentDevBank, so that field runs one above
                    // the value from GetDeviceNodeBankNo: with _CurrentDevBank 3, only bank 2
                    // matches, and then only at slot _CurrentDevProg.
                    if (
                        _Dataset.GetDeviceNodeBankNo((DeviceNode)_Parent) == (_Dataset._CurrentDevBank - 1)
                        && _TargetPatch.Index == _Dataset._CurrentDevProg
                    )
                    {
                        // The name is sent as ASCII bytes; the encoder replaces any non-ASCII
                        // character with a question mark.
                        Byte[] nameBytes = Encoding.ASCII.GetBytes(_TargetPatch.Name);
                        CInteropAccessor.Get().WriteMetadataToActivePatch(nameBytes, _TargetPatch.GenIx, _TargetPatch.CatIx);
                    }
                    // Flashed whether or not this is the active patch, at the parent's bank number
                    // and the patch's own Index.
                    Patch.SendToFlash(_TargetPatch, _Parent.GetBankno(), _TargetPatch.Index);
                }
            }
        }

        //------------------------------------------------------------
        public override void Undo()
        {
            if (_TargetPatch != null)
            {
                // Swapping around Execute reuses its device handling for the old value, then
                // restores the fields so Redo applies the new category again.
                App.SwapVar(ref _CatIx, ref _PrevCatix);
                Execute();
                App.SwapVar(ref _CatIx, ref _PrevCatix);
            }
        }

        // General handling for all edits
        //------------------------------------------------------------
        public override void Redo()
        {
            Execute();
        }
    }

    //=====================================================================================
    // Genre Change Command
    //=====================================================================================
    public class ComChangePatchGenre : UndoableCommand
    {
        // FIELDS
        //-------------------------------------------------------------
        Patch _TargetPatch;
        AssetCollection _Dataset;

        /// <summary>
        /// Genre counterparts of the category fields, exchanged the same way around Execute by
        /// Undo.
        /// </summary>
        int _GenIx;
        int _PrevGenix;

        AssetNode _Parent;

        static string _text = "change genre";
        public override string Text
        {
            get { return _text; }
        }

        // CONSTRUCTOR
        //------------------------------------------------------------
        public ComChangePatchGenre(
            ref Patch p, string text, ref AssetCollection dataset
        )
        {
            _TargetPatch = p;
            _Dataset = dataset;
            // Same shape as the category command, with CGenre turning the text into an index.
            _GenIx = CGenre.Get.FunctionalIndexOf(text);
            if (p != null)
            {
                _PrevGenix = p.GenIx;
                _Parent = _Dataset.FindAssetNodeById(p.ParentId);
            }
        }

        //------------------------------------------------------------
        public override void Execute()
        {
            if (_TargetPatch != null)
            {
                _TargetPatch.GenIx = _GenIx;
                if (_Parent is DeviceNode)
                {
                    // Same active-patch test as the category command: the current bank field is
                    // one above the node's bank number.
                    if (
                        _Dataset.GetDeviceNodeBankNo((DeviceNode)_Parent) == (_Dataset._CurrentDevBank - 1)
                        && _TargetPatch.Index == _Dataset._CurrentDevProg
                    )
                    {
                        Byte[] nameBytes = Encoding.ASCII.GetBytes(_TargetPatch.Name);
                        CInteropAccessor.Get().WriteMetadataToActivePatch(nameBytes, _TargetPatch.GenIx, _TargetPatch.CatIx);
                    }
                    Patch.SendToFlash(_TargetPatch, _Parent.GetBankno(), _TargetPatch.Index);
                }
            }
        }

        //------------------------------------------------------------
        public override void Undo()
        {
            if (_TargetPatch != null)
            {
                // The swap lets Execute write the previous genre, including to the device, and
                // then restores the fields for Redo.
                App.SwapVar(ref _GenIx, ref _PrevGenix);
                Execute();
                App.SwapVar(ref _GenIx, ref _PrevGenix);
            }
        }

        // General handling for all edits
        //------------------------------------------------------------
        public override void Redo()
        {
            Execute();
        }
    }

    //=====================================================================================
    // Rename a tree node
    //=====================================================================================
    public class ComRenameAssetNode : UndoableCommand
    {
        // FIELDS
        //-------------------------------------------------------------
        AssetCollection _Dataset;

        string _NewName;
        string _OldName;
        AssetNode _Target;
        static string _text = "rename folder";
        /// <summary>
        /// The label depends on the target's type when it is read: a bank gives " rename bank", any
        /// other type " rename folder", both with a leading space.
        /// </summary>
        public override string Text
        {
            get
            {
                if (_Target.Type == AssetType.Bank)
                {
                    return " rename bank";
                }
                else
                {
                    return " rename folder";
                }
            }
        }

        // CONSTRUCTOR
        //------------------------------------------------------------
        public ComRenameAssetNode(
            AssetNode node, string name, ref AssetCollection dataset
        )
        {
            _Dataset = dataset;
            _Target = node;
            // The old name is read from the node here, so the command must be built before the
            // node is renamed.
            _OldName = node.Name;
            _NewName = name;
        }

        // EXECUTE
        //------------------------------------------------------------
        public override void Execute()
        {
            _Target.Name = _NewName;
            // The model name changes even when no tree item carries the node's Id; only the header
            // update and refresh depend on finding one.
            IconTreeViewItem tvi = _Dataset.FindTreeViewItemByTag(_Target.Id);
            if (tvi != null)
            {
                // SetHeaderText marshals itself to the GUI thread, which matters because commands
                // run on worker threads.
                tvi.SetHeaderText(_NewName);
                _Dataset.Refresh();
            }
        }

        // UNEXECUTE
        //------------------------------------------------------------
        public override void Undo()
        {
            // Undo repeats Execute's steps directly with the old name instead of swapping fields.
            _Target.Name = _OldName;
            IconTreeViewItem tvi = _Dataset.FindTreeViewItemByTag(_Target.Id);
            if (tvi != null)
            {
                tvi.SetHeaderText(_OldName);
                _Dataset.Refresh();
            }
        }

        public override void Redo()
        {
            Execute();
        }
    }

    //=====================================================================================
    // Rename a patch
    //=====================================================================================
    //=====================================================================================
    public class ComChangePatchName : UndoableCommand
    {
        // FIELDS
        //-------------------------------------------------------------
        Patch _TargetPatch;
        AssetCollection _Dataset;

        string _NewName;
        string _OldName;

        AssetNode _Parent;

        static string _text = "change name";
        public override string Text
        {
            get { return _text; }
        }

        // CONSTRUCTOR
        //------------------------------------------------------------
        public ComChangePatchName(
            ref Patch p, string name, ref AssetCollection dataset
        )
        {
            // Both names are stored as separate string instances. Unlike the other patch commands,
            // p is dereferenced here without a null check, so it must not be null.
            _OldName = new String(p.Name.ToCharArray());
            _NewName = new String(name.ToCharArray());
            _TargetPatch = p;
            _Dataset = dataset;
            _Parent = _Dataset.FindAssetNodeById(p.ParentId);
        }

        //------------------------------------------------------------
        public override void Execute()
        {
            if (_TargetPatch != null)
            {
                _TargetPatch.Name = _NewName;
                if (_Parent is DeviceNode)
                {
                    if (
                        _Dataset.GetDeviceNodeBankNo((DeviceNode)_Parent) == (_Dataset._CurrentDevBank - 1)
                        && _TargetPatch.Index == _Dataset._CurrentDevProg
                    )
                    {
                        Byte[] nameBytes = Encoding.ASCII.GetBytes(_TargetPatch.Name);
                        CInteropAccessor.Get().WriteMetadataToActivePatch(nameBytes, _TargetPatch.GenIx, _TargetPatch.CatIx);
                    }
                    Patch.SendToFlash(_TargetPatch, _Parent.GetBankno(), _TargetPatch.Index);
                }
                // The rename refreshes the dataset view for every parent type, not only for device
                // nodes.
                _Dataset.Refresh();
            }
        }

        //------------------------------------------------------------
        public override void Undo()
        {
            if (_TargetPatch != null)
            {
                // The swap makes Execute write the old name, including to the device, then
                // restores the fields for Redo.
                App.SwapVar(ref _OldName, ref _NewName);
                Execute();
                App.SwapVar(ref _OldName, ref _NewName);
            }
        }

        // General handling for all edits
        //------------------------------------------------------------
        public override void Redo()
        {
            Execute();
        }
    }

    //=====================================================================================
    // Move in Bank Command
    //=====================================================================================
    public class ComMoveAssetInBank : UndoableCommand
    {
        // FIELDS
        //-------------------------------------------------------------
        Patch _TargetPatch;
        AssetCollection _Dataset;
        AssetNode _Parent;
        /// <summary>
        /// Step added to the patch's Index to find the slot it swaps with; Undo negates it for one
        /// Execute.
        /// </summary>
        int _Dir;

        static string _text = "move patch";
        public override string Text
        {
            get { return _text; }
        }

        // CONSTRUCTOR 
        //------------------------------------------------------------
        public ComMoveAssetInBank(ref Patch p, int dir,
                                ref AssetCollection dataset
        )
        {
            _TargetPatch = p;
            _Dir = dir;
            _Dataset = dataset;
            _Parent = dataset.FindAssetNodeById(p.ParentId);
        }

        // OVERRIDES
        //------------------------------------------------------------
        public override void Execute()
        {
            // Target slot for the swap; a step that leaves the range 0 to NumProgsPerBank-1 makes
            // the command do nothing.
            int swapIx = _TargetPatch.Index + _Dir;
            if (swapIx >= 0 && swapIx < Glob.Get().NumProgsPerBank)
            {
                // Example: a target at Index 3 with _Dir +1 gives swapIx 4. The patch at 4 takes
                // Index 3, the target takes Index 4, and both list slots are rewritten, so each
                // patch's Index again equals its list position.
                Patch swapPatch = _Parent.Patches[swapIx];
                swapPatch.Index = _TargetPatch.Index;
                _TargetPatch.Index = swapIx;
                _Parent.Patches[swapIx] = _TargetPatch;
                // swapPatch.Index already holds the target's old slot, so this puts the neighbour
                // where the target was.
                _Parent.Patches[swapPatch.Index] = swapPatch;

                if (_Parent is DeviceNode)
                {
                    int bankno = _Parent.GetBankno();
                    // Both changed slots are flashed, each at its new Index.
                    Patch.SendToFlash(swapPatch, bankno, swapPatch.Index);
                    Patch.SendToFlash(_TargetPatch, bankno, _TargetPatch.Index);
                }

                // Commands run on their own thread; the window is only reached on the GUI thread.
                Action refresh = () => ((Window1)Application.Current.MainWindow).RefreshSortColumn();
                Application.Current.Dispatcher.Invoke(refresh);
            }
        }

        public override void Undo()
        {
            // Negating the step moves the patch back: from Index 4 with -1 it swaps again with
            // slot 3.
            _Dir = -_Dir;
            Execute();
            _Dir = -_Dir;
        }

        public override void Redo()
        {
            Execute();
        }
    }

}
