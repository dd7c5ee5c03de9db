/*
 * Undoable editing operations on a patch library, each one a Command object with a short Text
 * label. Most constructors snapshot what they need from the AssetCollection, such as the current
 * selection, the target slots or the parent and sibling ids. Execute then applies the change, and
 * Undo puts the snapshot back. Drop, cut-folder and paste-node commands wrap other commands and
 * forward their calls to them. Because state is often captured when a command is built, a command
 * reflects the dataset as it was at construction. Undo assumes Execute has run, and Redo assumes
 * Undo has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WinLibrarian
{
	/// <summary>
	/// Base of every operation: Execute performs it once and Text gives a short lowercase label for
	/// it.
	/// </summary>
	public abstract class Command
	{
		protected Command () { }
		public abstract void Execute();
        public abstract string Text { get; }
    }

    /// <summary>
    /// Adds the reverse step: Undo restores the state from before Execute, and Redo applies the
    /// change again after an Undo.
    /// </summary>
    public abstract class UndoableCommand : Command
    {
        public abstract void Undo ();
        public abstract void Redo ();
    }

	/// <summary>
	/// Removes the patches that were selected when the command was built; the same list object is
	/// removed on Execute and added back on Undo.
	/// </summary>
	public class ComDeleteSelectedPatches : UndoableCommand
	{
        public override string Text
        {
            get
            {
                return _utext;
            }
        }

        public ComDeleteSelectedPatches (ref AssetCollection dataset)
        {
            _Dataset = dataset;
            // Taken now, not at Execute, so Redo after Undo removes exactly these patches even if
            // the selection has changed meanwhile.
            _Patches = dataset.GetSelectedPatchList ();
        }

        public override void Execute()
        {
            // An empty selection makes both Execute and Undo do nothing, including the Refresh.
            if (_Patches.Count > 0)
            {
                _Dataset.RemoveMiscPatches (ref _Patches);
                _Dataset.Refresh ();
            }
        }

        public override void Undo()
        {
            if (_Patches.Count > 0)
            {
                _Dataset.AddMiscPatches (ref _Patches);
                _Dataset.Refresh ();
            }
        }

        public override void Redo()
        {
            Execute ();
        }

        private AssetCollection _Dataset;
        private List<Patch> _Patches;
        private static string _utext = "delete selected patches";
    }

    /// <summary>
    /// Adds one given patch to one given node; Undo removes it again by Uid, so the patch's Uid
    /// must not change between the two.
    /// </summary>
    public class ComAddPatchToFolder : UndoableCommand
    {
        public override string Text
        {
            get
            {
                return _utext;
            }
        }

        public ComAddPatchToFolder (ref AssetCollection dataset, ref Patch p, ref AssetNode f)
        {
            _Dataset = dataset;
            _patch = p;
            _folder = f;
        }

        public override void Execute ()
        {
            _folder.AddPatch (_patch);
            _Dataset.Refresh ();
        }

        public override void Undo ()
        {
            _folder.RemovePatchByUid (_patch.Uid);
            _Dataset.Refresh ();
        }

        public override void Redo ()
        {
            Execute ();
        }

        private AssetCollection _Dataset;
        private Patch _patch;
        private AssetNode _folder;
        private static string _utext = "add patch to folder";
    }

	/// <summary>
	/// Replaces the currently selected patch with an incoming one in the selected patch's parent
	/// node and moves the selection to the new patch.
	/// </summary>
	public class ComOverwritePatch : UndoableCommand
	{
        public override string Text
        {
            get
            {
                return _utext;
            }
        }

        public ComOverwritePatch(ref AssetCollection dataset, ref Patch p)
        {
			_IncomingPatch = p;
            _Dataset = dataset;
            // Null when nothing is selected; then Execute, Undo and Redo all skip their work.
            _OverwrittenPatch = _Dataset.GetSelectedPatch ();
			if (_OverwrittenPatch != null)
			{
                // Copies the overwritten patch's Index, for example 12, onto the incoming patch
                // before it is added, so both carry the same slot number.
                _IncomingPatch.Index = _OverwrittenPatch.Index;
                // The parent node is looked up by id once and kept, so Execute and Undo act on the
                // same node.
                _TargetNode = _Dataset.FindAssetNodeById (_OverwrittenPatch.ParentId);
			}
        }

        public override void Execute ()
		{
			if (_OverwrittenPatch != null)
			{
				// A bank only gets AddPatch with the incoming patch carrying the old Index; other
				// node types first remove the old patch by Uid and then add the new one.
				if (_TargetNode.Type == AssetType.Bank)
				{
                    _TargetNode.AddPatch (_IncomingPatch);
				}
				else
				{
                    _TargetNode.RemovePatchByUid (_OverwrittenPatch.Uid);
                    _TargetNode.AddPatch (_IncomingPatch);
                }



				// Selection follows the replacement; Undo moves it back to the overwritten patch.
				_Dataset.SetSelectedPatch (_IncomingPatch);
                _Dataset.Refresh ();
				Patch ptemp = _Dataset.GetSelectedPatch();
			}
        }

        public override void Undo ()
		{
            if (_OverwrittenPatch != null)
			{
				// Mirrors Execute with the roles swapped: the overwritten patch goes back in, and
				// outside banks the incoming one is removed by Uid first.
				if (_TargetNode.Type == AssetType.Bank)
				{
                    _TargetNode.AddPatch (_OverwrittenPatch);
				}
				else
				{
                    _TargetNode.RemovePatchByUid (_IncomingPatch.Uid);
                    _TargetNode.AddPatch (_OverwrittenPatch);
                }

				_Dataset.SetSelectedPatch (_OverwrittenPatch);
                _Dataset.Refresh ();
            }
        }

        public override void Redo ()
        {
            Execute ();
        }

		private Patch _IncomingPatch;
        private Patch _OverwrittenPatch;
        private AssetNode _TargetNode;
        private AssetCollection _Dataset;
        private static string _utext = "overwrite patch";
    }

    /// <summary>
    /// Copy only fills the paste buffer and changes no patches, so it derives from Command and has
    /// no Undo.
    /// </summary>
    public class ComCopySelectedPatches : Command
    {
        public override string Text
        {
            get
            {
                return _utext;
            }
        }

        public ComCopySelectedPatches (AssetCollection dataset)
        {
            _Dataset = dataset;
            _PatchList = _Dataset.GetSelectedPatchList ();
        }

        public override void Execute()
        {
            // With nothing selected the paste buffer keeps its previous content.
            if (_PatchList.Count > 0)
            {
                _Dataset.PasteBuffer.Reset ();
                _Dataset.PasteBuffer.Patches = _PatchList;
            }
        }

        private AssetCollection _Dataset;
        private List<Patch> _PatchList;
        private static string _utext = "copy selected patches";
    }

    /// <summary>
    /// Puts the selected patches into the paste buffer and removes them from their places; Undo
    /// adds them back with AddMiscPatches but leaves the paste buffer filled.
    /// </summary>
    public class ComCutSelectedPatches : UndoableCommand
    {
        public override string Text
        {
            get
            {
                return _utext;
            }
        }

        public ComCutSelectedPatches (ref AssetCollection dataset)
        {
            _Dataset = dataset;
            // Selection is captured at construction, as with delete, so Redo works on the same
            // patches.
            _PatchList = _Dataset.GetSelectedPatchList ();
        }

        public override void Execute()
        {
            if (_PatchList.Count > 0)
            {
                _Dataset.PasteBuffer.Reset ();
                _Dataset.PasteBuffer.Patches = _PatchList;
                _Dataset.RemoveMiscPatches (ref _PatchList);
            }
        }

        public override void Undo ()
        {
            _Dataset.AddMiscPatches (ref _PatchList);
        }

        public override void Redo ()
        {
            Execute ();
        }

        private AssetCollection _Dataset;
        private List<Patch> _PatchList;
        private static string _utext = "cut selected patches";
    }

    /// <summary>
    /// Cutting a folder is a delete that first puts the node into the paste buffer; Undo and Redo
    /// are those of the wrapped delete command, and the buffer keeps the node after Undo.
    /// </summary>
    public class ComCutSelectedFolder : UndoableCommand
    {
        public override string Text
        {
            get
            {
                return _utext;
            }
        }

        public ComCutSelectedFolder (ref AssetCollection dataset)
        {
            _Dataset = dataset;
            // The wrapped delete gets the same dataset and reads CurrentAssetNode only when it
            // first executes.
            DelCom = new ComDeleteSelectedFolder (ref dataset);
        }

        public override void Execute ()
        {
            _Dataset.PasteBuffer.Reset ();
            // Read before DelCom.Execute, which reads CurrentAssetNode as well and detaches it, so
            // the buffer and the deletion name the same node.
            _Dataset.PasteBuffer.Node = _Dataset.CurrentAssetNode;
            DelCom.Execute ();
        }

        public override void Undo ()
        {
            DelCom.Undo ();
        }

        public override void Redo ()
        {
            DelCom.Redo ();
        }

        private ComDeleteSelectedFolder DelCom;
        private AssetCollection _Dataset;
        private static string _utext = "cut bank/folder";
    }

    /// <summary>
    /// Pastes copies of a patch list into the node that is current when the command is built, at
    /// consecutive slots from StartIndex.
    /// </summary>
    public class ComPastePatchlist : UndoableCommand
    {
        public override string Text
        {
            get
            {
                return _utext;
            }
        }

        public ComPastePatchlist (List<Patch> plist, int StartIndex, ref AssetCollection dataset)
        {
            _Dataset = dataset;
            _PasteList = new List<Patch>();
            _OriginalPatchList = new List<Patch>();
            _PasteNode = _Dataset.CurrentAssetNode;
            // A negative StartIndex is treated as 0; for example StartIndex -3 with three patches
            // targets slots 0, 1 and 2, and StartIndex 4 targets 4, 5 and 6.
            int i2 = Math.Max (0, StartIndex);
            for (int i = 0; i < plist.Count; i++)
            {
                Patch orig = plist[i];
                // Each pasted patch is a new Patch built from the source's name, GenIx and CatIx,
                // with its own copy of the RawPatch bytes, so editing the bytes of one does not
                // change the other.
                Patch pl = new Patch (i, orig.Name, orig.GenIx, orig.CatIx);
                byte[] rp = new byte[orig.RawPatch.Length];
                orig.RawPatch.CopyTo (rp, 0);
                pl.RawPatch = rp;
                _PasteList.Add (pl);
                // For a bank, the patch in each slot that will be written is cloned for Undo; this
                // reads slots StartIndex through StartIndex + count - 1, so they must exist in
                // Patches.
                if (_PasteNode.Type == AssetType.Bank)
                {
                    _OriginalPatchList.Add (Patch.Clone (_PasteNode.Patches[i2++]));
                }
            }
            _StartIndex = Math.Max (0, StartIndex);
        }

        public override void Execute ()
        {
            if (_PasteNode != null)
            {
                int i2 = _StartIndex;
                for (int i = 0; i < _PasteList.Count; i++)
                {
                    // AddPatchAt is given consecutive positions, keeping the pasted order.
                    _PasteNode.AddPatchAt (_PasteList[i], i2++);
                }

                _Dataset.Refresh ();
            }
        }

        public override void Undo ()
        {
            if (_PasteNode != null && _PasteList.Count > 0)
            {
                for (int i = 0; i < _PasteList.Count; i++)
                {
                    // Banks get their saved originals back through AddPatch; other nodes have the
                    // pasted patches removed by Uid.
                    if (_PasteNode.Type == AssetType.Bank)
                    {
                        _PasteNode.AddPatch (_OriginalPatchList[i]);
                    }
                    else
                    {
                        _PasteNode.RemovePatchByUid (_PasteList[i].Uid);
                    }
                }

                _Dataset.Refresh ();
            }
        }

        public override void Redo()
        {
            // Redo reinserts the same patch objects built in the constructor, so their Uids match
            // what Undo removes.
            if (_PasteNode != null && _PasteList.Count > 0)
            {
                int i2 = _StartIndex;
                foreach(Patch p in _PasteList)
                    _PasteNode.AddPatchAt (p, i2++);
            }

            _Dataset.Refresh ();
        }

        private AssetCollection _Dataset;
        private List<Patch> _PasteList;
        private AssetNode _PasteNode;
        private List<Patch> _OriginalPatchList;
        private int _StartIndex;
        private static string _utext = "paste patches";
    }

    /// <summary>
    /// Creates a bank or folder through the dataset; the created node is kept so Undo can delete it
    /// and GetCreatedNode can return it.
    /// </summary>
    public class ComCreateFolder : UndoableCommand
    {
        public override string Text
        {
            get
            {
                if (_Type == AssetType.Bank)
                {
                    return _ubtext;
                }
                else
                {
                    return _uftext;
                }
            }
        }

        public ComCreateFolder (string name, AssetType type, ref AssetCollection dataset)
        {
            _Dataset = dataset;
            _Name = name;
            _Type = type;
        }

        public override void Execute ()
        {
            // Each run, including Redo, creates a new node object, so a caller holding the node
            // from an earlier run gets a different one after Redo.
            _NewNode = _Dataset.CreateNewAssetNode (_Name, _Type);
        }

        public override void Undo ()
        {
            if (_NewNode != null)
            {
                _Dataset.DeleteSpecificAssetNode (ref _NewNode);
                // Cleared so a second Undo does nothing and GetCreatedNode returns null until the
                // next Execute.
                _NewNode = null;
            }
        }

        public override void Redo ()
        {
            Execute ();
        }

        public AssetNode GetCreatedNode ()
        {
            return _NewNode;
        }

        private AssetCollection _Dataset;
        private string _Name;
        private AssetType _Type;
        private AssetNode _NewNode;
        private static string _ubtext = "create bank";
        private static string _uftext = "create folder";
    }

    /// <summary>
    /// Like ComCreateFolder, but the new node is created under a given parent node, found in the
    /// tree view by its Id.
    /// </summary>
    public class ComCreateFolderIn : UndoableCommand
    {
        public override string Text
        {
            get
            {
                if (_Type == AssetType.Bank)
                {
                    return _ubtext;
                }
                else
                {
                    return _uftext;
                }
            }
        }

        public ComCreateFolderIn (string name, AssetType type, ref AssetCollection dataset, AssetNode nodeIn)
        {
            _Dataset = dataset;
            _Name = name;
            _Type = type;
            _NodeIn = nodeIn;
        }

        public override void Execute ()
        {
            // The tree item is looked up on every Execute rather than stored, so Redo finds the
            // parent's current tree item.
            IconTreeViewItem ti = _Dataset.FindTreeViewItemByTag (_NodeIn.Id);
            _NewNode = _Dataset.CreateNewAssetNodeIn (_Name, _Type, ti);
        }

        public override void Undo ()
        {
            if (_NewNode != null)
            {
                _Dataset.DeleteSpecificAssetNode (ref _NewNode);
                _NewNode = null;
            }
        }

        public override void Redo ()
        {
            Execute ();
        }

        public AssetNode GetCreatedNode ()
        {
            return _NewNode;
        }

        private AssetCollection _Dataset;
        private string _Name;
        private AssetType _Type;
        private AssetNode _NewNode;
        private AssetNode _NodeIn;
        private static string _ubtext = "create bank";
        private static string _uftext = "create folder";

    }

    /// <summary>
    /// Pastes the node held in the paste buffer by creating a new node of the same name and type
    /// and filling it with patches taken from the buffered node.
    /// </summary>
    public class ComPasteNode : UndoableCommand
    {
        public override string Text
        {
            get
            {
                if (_Type == AssetType.Bank)
                {
                    return _ubtext;
                }
                else
                {
                    return _uftext;
                }
            }
        }

        public ComPasteNode (AssetNode node, ref AssetCollection dataset)
        {
            _Dataset = dataset;
            // The buffer is read at construction, so a later cut placing another node in the
            // buffer does not change which node is pasted; the buffer must hold a node here.
            _PasteNode = dataset.PasteBuffer.Node;
            _Type = _PasteNode.Type;
            NewFolderCom = new ComCreateFolder (_PasteNode.Name, _PasteNode.Type, ref dataset);
            _PatchList = _PasteNode.Patches;
        }

        public override void Execute ()
        {
            if (NewFolderCom != null)
            {
                NewFolderCom.Execute ();
                AssetNode newnode = NewFolderCom.GetCreatedNode ();
                if (newnode != null)
                {
                    // The patch list is built afresh from the buffered node on every run, since
                    // each Execute and Redo creates a new node.
                    List<Patch> plist = AssetNode.ClonePatchList (_PasteNode);
                    foreach (Patch p in plist)
                    {
                        newnode.AddPatch (p);
                    }
                }
            }
        }

        public override void Undo ()
        {
            if (NewFolderCom != null)
            {
                // Undo only deletes the created node through the wrapped command; no patch is
                // removed one by one.
                NewFolderCom.Undo ();
            }
        }

        public override void Redo ()
        {
            // Execute again, so the new folder gets the cloned patches as well.
            Execute ();
        }

        private AssetCollection _Dataset;
        private ComCreateFolder NewFolderCom;
        private AssetNode _PasteNode;
        private AssetType _Type = AssetType.Generic;
        private List<Patch> _PatchList = new List<Patch> ();
        private static string _ubtext = "paste bank";
        private static string _uftext = "paste folder";
    }

    /// <summary>
    /// Deletes whichever node is current at its first Execute; the node and its parent and sibling
    /// ids are recorded then, so Undo can reattach it in place.
    /// </summary>
    public class ComDeleteSelectedFolder : UndoableCommand
    {
        public override string Text
        {
            get
            {
                return _utext;
            }
        }

        public ComDeleteSelectedFolder (ref AssetCollection dataset)
        {
            _Dataset = dataset;
        }

        public override void Execute ()
        {
            _DeletedNode = _Dataset.CurrentAssetNode;
            // The current node must have a parent, since Parent.Id is read without a check.
            _ParentId = _DeletedNode.Parent.Id;
            // Without a sibling, _SiblingId stays at its default 0, which is then what
            // ReAttachAssetNode receives.
            if (_DeletedNode.Sibling != null)
            {
                _SiblingId = _DeletedNode.Sibling.Id;
            }

            Execute (_DeletedNode);
        }

        private void Execute (AssetNode delnode)
        {
            if (delnode != null)
            {
                _Dataset.DetachAssetNode (delnode);
            }
        }
        
        public override void Undo ()
        {
            if (_DeletedNode != null)
            {
                _Dataset.ReAttachAssetNode (_DeletedNode, _ParentId, _SiblingId);
            }
        }

        public override void Redo ()
        {
            // Redo detaches the recorded node rather than reading CurrentAssetNode again, so it
            // repeats the original delete even if the selection has moved.
            Execute (_DeletedNode);
        }

        private AssetCollection _Dataset;
        private AssetNode _DeletedNode;
        private uint _SiblingId;
        private uint _ParentId;
        private static string _utext = "delete folder";
    }

    /// <summary>
    /// Same as ComDeleteSelectedFolder, but the node to delete is fixed at construction instead of
    /// read from the current selection.
    /// </summary>
    public class ComDeleteFolder : UndoableCommand
    {
        public override string Text
        {
            get
            {
                return _utext;
            }
        }

        public ComDeleteFolder (ref AssetCollection dataset, ref AssetNode NodeToDelete)
        {
            _Dataset = dataset;
            _DeletedNode = NodeToDelete;
        }

        public override void Execute ()
        {
            // Parent and sibling ids are read at Execute, not at construction, so they reflect the
            // tree just before the delete.
            _ParentId = _DeletedNode.Parent.Id;
            if (_DeletedNode.Sibling != null)
            {
                _SiblingId = _DeletedNode.Sibling.Id;
            }

            Execute (_DeletedNode);
        }

        private void Execute (AssetNode delnode)
        {
            if (delnode != null)
            {
                _Dataset.DetachAssetNode (delnode);
            }
        }

        public override void Undo ()
        {
            if (_DeletedNode != null)
            {
                _Dataset.ReAttachAssetNode (_DeletedNode, _ParentId, _SiblingId);
            }
        }

        public override void Redo ()
        {
            Execute (_DeletedNode);
        }

        private AssetCollection _Dataset;
        private AssetNode _DeletedNode;
        private uint _SiblingId;
        private uint _ParentId;
        private static string _utext = "delete specific folder";
    }

    /// <summary>
    /// Inserts patches received as sysex into a target node from a start slot, renumbering them to
    /// consecutive indexes; negative start indexes are clamped to 0.
    /// </summary>
    public class ComImportSysex : UndoableCommand
    {
        public override string Text
        {
            get
            {
                return _text;
            }
        }

        public ComImportSysex (ref List<Patch> plist, AssetNode target, ref AssetCollection dataset, int targetIndex)
        {
            _PatchList = plist;
            _Target = target;
            _Dataset = dataset;
            _TargetIndex = targetIndex < 0 ? 0 : targetIndex;
            if (target.Type == AssetType.Bank)
            {
                // For a bank, the target's patch list is copied as a new list of the same patch
                // references before anything is written, so Undo can put the old patches back.
                _OverwritePatches = new List<Patch> (target.Patches);
            }
        }

        public override void Execute()
        {
            int i2 = _TargetIndex;
            for (int i = 0; i < _PatchList.Count; i++)
            {
                // Indexes are rewritten on every run; for example, with target index 10 and three
                // patches they become 10, 11 and 12 before AddPatch.
                _PatchList[i].Index = i2++;
                _Target.AddPatch (_PatchList[i]);
            }
            _Dataset.Refresh ();
        }

        public override void Undo ()
        {
            int i2 = _TargetIndex;
            for (int i = 0; i < _PatchList.Count; i++)
            {
                // In a bank, the old patch is read from the saved list at position i2, the same
                // counter that numbered the slot in Execute; elsewhere the imported patch is
                // removed by Uid.
                if (_Target.Type == AssetType.Bank)
                {
                    _Target.AddPatch (_OverwritePatches[i2]);
                }
                else
                {
                    _Target.RemovePatchByUid (_PatchList[i].Uid);
                }
                i2++;
            }
            _Dataset.Refresh ();
        }

        public override void Redo ()
        {
            Execute ();
        }

        private List<Patch> _PatchList;
        private AssetNode _Target;
        private AssetCollection _Dataset;
        private List<Patch> _OverwritePatches;
        private int _TargetIndex;
        private static string _text = "import sysex";
    }

    /// <summary>
    /// Reorders patches inside one bank: the dragged patches are placed as a block before slot
    /// index, the other patches close up around them, and only slots whose content changes are
    /// rewritten.
    /// </summary>
    public class ComMovePatchesWithinBank : UndoableCommand
	{
        public override string Text
        {
            get
            {
                return "reorder patches";
            }
        }

        /// <summary>
        /// Describes one changed slot, where the patch from slot From goes to slot To. Moved is
        /// the copy written on Execute, and Previous is the slot's old content restored on Undo.
        /// -1 means unset.
        /// </summary>
        class PatchTransform
        {
            public int From
            {
                get
                {
                    return _from;
                }
                set
                {
                    _from = value;
                }
            }

            public int To
            {
                get
                {
                    return _to;
                }
                set
                {
                    _to = value;
                }
            }

            public Patch Previous
            {
                get
                {
                    return _previous;
                }
                set
                {
                    _previous = value;
                }
            }

            public Patch Moved
            {
                get
                {
                    return _moved;
                }
                set
                {
                    _moved = value;
                }
            }

            public PatchTransform ()
            {

            }

            public PatchTransform (int from, int to)
            {
                From = from;
                To = to;
            }

            /// <summary>
            /// Both start at -1; the two-argument constructor overwrites them.
            /// </summary>
            private int _from = -1;
            private int _to = -1;
            private Patch _previous;
            private Patch _moved;
        }

        /// <summary>
        /// Builds the new slot order res, where res[k] is the old slot whose patch ends up in slot
        /// k, and returns one transform for each k where res[k] differs from k. For example, with 8
        /// slots, dragged Index 1 and 2 dropped at ipos 5, res becomes 0,3,4,1,2,5,6,7, giving
        /// transforms 3 to 1, 4 to 2, 1 to 3 and 2 to 4.
        /// </summary>
        private List<PatchTransform> IndexDiffList (int ipos, List<Patch> plist)
        {
            int NumMoved = plist.Count;
            // The arrays span the bank size from Glob, so every dragged Index must be below
            // NumProgsPerBank.
            int NumTot = Glob.Get().NumProgsPerBank;
            uint[] res = new uint[NumTot];
            uint[] buffer = new uint[NumTot];
            List<PatchTransform> result = new List<PatchTransform>();
            int i = ipos;
            int skipcnt = 0;
            int rpos = 0;
            for (int k = 0; k < NumTot; k++)
            {
                // Both arrays start as the identity, with slot k holding k.
                res[k] = buffer[k] = (uint)k;
            }

            for (int j = 0; j < NumMoved; j++)
            {
                // The top bit marks a slot as dragged; unmarked entries still equal their slot
                // number.
                buffer[plist[j].Index] |= 0x80000000;
                // i becomes the number of undragged slots that stay in front of the drop point:
                // each dragged patch from before ipos makes that count one smaller.
                if (plist[j].Index < ipos)
                {
                    i--;
                }
            }

            int v = 0;
            // Copies undragged slots in order until i of them are placed; skipcnt ends as the
            // first slot not yet scanned, dragged ones included.
            while (i > 0)
            {
                if ((buffer[v] & 0x80000000) == 0)
                {
                    res[rpos++] = buffer[v];
                    i--;
                }
                skipcnt++;
                v++;
            }

            // The dragged patches follow as a block, in the order of plist, not in the order of
            // their old slots.
            for (int j = 0; j < NumMoved; j++)
            {
                res[rpos++] = (uint)plist[j].Index;
            }

            // The remaining undragged slots fill the rest after the block.
            for (int k = skipcnt; k < NumTot; k++)
            {
                if ((buffer[k] & 0x80000000) == 0)
                {
                    res[rpos++] = buffer[k];
                }
            }

            for (int k = 0; k < Glob.Get().NumProgsPerBank; k++)
            {
                // Unchanged slots give no transform, so a drop that leaves the order as it was
                // yields an empty list and Execute only refreshes and reselects.
                if (res[k] != (uint)k)
                {
                    result.Add (new PatchTransform ((int)res[k], k));
                }
            }

            return result;
        }

		public ComMovePatchesWithinBank (AssetNode target, List<Patch> plist, int index, AssetCollection dataset)
		{
			_Target = target;
            _Dataset = dataset;
			// The transform list is computed from the bank before any change.
			_Transform = IndexDiffList (index, plist);
            _SelIdList = AssetCollection.PlistToUidList (plist);

            foreach (PatchTransform p in _Transform)
            {
                // Moved and Previous are duplicated from the untouched bank for every transform
                // before Execute runs; this matters because one slot can be both a source and a
                // target, as slot 3 is in the IndexDiffList example.
                p.Moved = Patch.Duplicate(_Target.Patches[p.From]);
                p.Moved.Index = p.To;
                p.Previous = Patch.Duplicate(_Target.Patches[p.To]);
                p.Moved.Index = p.To;
            }

        }

		public override void Execute()
		{
            List<uint> idlist = new List<uint>();
            foreach (PatchTransform p in _Transform)
			{
                // Only changed slots are written; for a device node, each written patch is also
                // sent to flash with the bank number and its new Index.
                _Target.Patches[p.To] = p.Moved;
                idlist.Add(p.Moved.Uid);
                if (_Target is DeviceNode)
                {
                    Patch.SendToFlash (p.Moved, _Target.GetBankno (), p.Moved.Index);
                }
			}
            _Dataset.Refresh ();

            // Reselects by the Uids of the dragged list, taken at construction.
            _Dataset.SetVisualSelectionFromPatchIdList (_SelIdList);


        }

        public override void Undo()
        {
            foreach (PatchTransform p in _Transform)
            {
                // Undo writes each saved Previous back into its slot; no slot outside the
                // transform list is touched.
                _Target.Patches[p.To] = p.Previous;
                if (_Target is DeviceNode)
                {
                    // Moved.Index was set to To, so this flashes the same slot that was restored.
                    Patch.SendToFlash (p.Previous, _Target.GetBankno (), p.Moved.Index);
                }
            }
            _Dataset.Refresh ();
        }

        public override void Redo ()
        {
            Execute ();
        }

        private AssetNode _Target;
        private AssetCollection _Dataset;
        private List<uint> _SelIdList;
		private List<PatchTransform> _Transform;
    }

    /// <summary>
    /// Moves patches from any source into a target node at consecutive slots; a patch from a bank
    /// is cloned, leaving the bank's slot filled, while a patch from any other node is taken out of
    /// it.
    /// </summary>
    public class ComMoveMiscPatches : UndoableCommand
    {
        public override string Text
        {
            get
            {
                return "move patches";
            }
        }

        public ComMoveMiscPatches(AssetNode target, List<Patch> plist, int index, AssetCollection dataset)
        {
            _Target = target;
            _DropPatchList = plist;
            _TargetIndex = index < 0 ? 0 : index;
            _Dataset = dataset;
            int i = _TargetIndex;

            foreach (Patch p in plist)
            {
                // Parent ids and Uids are saved per patch, in list order, so Execute and Undo can
                // look them up by the same position.
                _OriginalParentIds.Add (p.ParentId);
                _OriginalPatchIds.Add (p.Uid);
                if (_Target.Type == AssetType.Bank)
                {
                    // For a bank target, duplicates of the target's patches at the slots the drop
                    // will use are kept, one per dragged patch from the clamped index onward.
                    _OriginalTargetPatches.Add (Patch.Duplicate (_Target.Patches[i++]));
                }
            }
        }

        public override void Execute()
        {
            int targetsPatchIndex = _TargetIndex;
			int patchesPropertyIndex = 0;

            // Cleared so that a Redo records only the clones of its own run, since each run clones
            // bank patches anew.
            _ClonedIds.Clear ();
            List<uint> patchIdsInTargetNode = new List<uint>();
            foreach (Patch p in _DropPatchList)
            {
                // patchesPropertyIndex pairs each dropped patch with its saved ids by position.
                uint oldpid = _OriginalPatchIds[patchesPropertyIndex];
                uint oldparid = _OriginalParentIds[patchesPropertyIndex];
				Patch pdrop = p;
                AssetNode pnode = _Dataset.FindAssetNodeById (oldparid);
                // A bank source keeps its patch and a clone is dropped; any other source loses the
                // patch by its saved Uid, and the patch object itself is dropped.
                if (pnode.Type == AssetType.Bank)
                {
                    pdrop =  Patch.Clone (p);
                    _ClonedIds.Add (pdrop.Uid);
                }
                else
                {
                    pnode.RemovePatchByUid (oldpid);
                }

                patchIdsInTargetNode.Add (pdrop.Uid);
                _Target.AddPatchAt (pdrop, targetsPatchIndex++);
                patchesPropertyIndex++;
            }
            _Dataset.Refresh ();
            // The view selection switches to the dropped patches, clones included.
            _Dataset.SetVisualSelectionFromPatchIdList (patchIdsInTargetNode);
        }

        public override void Undo ()
        {
            int i2 = _TargetIndex;
            int i = 0;
            // Clones were added in drop order, one for each patch that came from a bank.
            int clone = 0;
            foreach (Patch p in _DropPatchList)
            {
                uint origparid = _OriginalParentIds[i];
                AssetNode origpar = _Dataset.FindAssetNodeById (origparid);
                // Removal depends first on the target and then on the source: a bank target gets
                // its saved patches back; otherwise clones from bank sources and moved patches
                // from other sources are removed by Uid.
                if (_Target.Type == AssetType.Bank)
                {
                    _Target.AddPatch (_OriginalTargetPatches[i]);
                }
                else if (origpar.Type == AssetType.Bank)
                {
                    _Target.RemovePatchByUid (_ClonedIds[clone++]);
                }
                else
                {
                    _Target.RemovePatchByUid (p.Uid);
                }

                // Only patches whose source is a FolderNode are returned to it, with their
                // original Uid forced back, and they are inserted at i, their position in the
                // dropped list.
                if (origpar is FolderNode)
				{
                    p.ForceUid = _OriginalPatchIds[i];
                    origpar.AddPatchAt (p, i);
                }
				
                i2++;
                i++;
            }

            _Dataset.Refresh ();
        }

        public override void Redo ()
        {
            Execute ();
        }

        private List<Patch> _DropPatchList;

        private AssetNode _Target;
        private int _TargetIndex;
        private AssetCollection _Dataset;
        private List<uint> _OriginalParentIds = new List<uint>();
        private List<uint> _OriginalPatchIds = new List<uint>();
        private List<uint> _ClonedIds = new List<uint>();
        private List<Patch> _OriginalTargetPatches = new List<Patch>();
    }

    /// <summary>
    /// Copies the first NumToCopy patches of a list into a target node at consecutive slots, always
    /// as clones, so the sources are unchanged.
    /// </summary>
    public class ComCopyMiscPatches : UndoableCommand
    {
        public override string Text
        {
            get
            {
                return "copy patches";
            }
        }

        public ComCopyMiscPatches (AssetNode target, List<Patch> plist, int index, int NumToCopy, AssetCollection dataset)
		{
			_Target = target;
			_DropPatchList = plist;
            _TargetIndex = index;
            _Dataset = dataset;
            _NumToCopy = NumToCopy;
            // A negative index is treated as 0 for every slot computation, while _TargetIndex
            // keeps the raw value.
            int i = _TargetIndex < 0 ? 0 : _TargetIndex;
            int copied = 0;


            // collect target node patches for undo
            if (_Target is BankNode || _Target is DeviceNode)
			{
                foreach (Patch p in plist)
                {
                    if (copied >= NumToCopy)
                    {
                        break;
                    }

                    // Each restore copy is a clone that gets the current occupant's Uid forced
                    // back, so Undo returns a patch with the same identity; at most NumToCopy
                    // slots are saved.
                    Patch pt = Patch.Clone(_Target.Patches[i]);
                    pt.ForceUid = _Target.Patches[i].Uid;
                    _TargetRestoreList.Add (pt);
                    i++;
                    copied++;
                }
			}

        }

        public override void Execute()
        {
			int i = _TargetIndex < 0 ? 0 : _TargetIndex;
			int copied = 0;
			foreach(Patch p in _DropPatchList)
			{
                if (copied >= _NumToCopy)
				{
                    break;
				}

                Patch pc = Patch.Clone (p);
                // Clone Uids are recorded so Undo can remove them from a target that is neither a
                // bank nor a device.
                _ClonedIds.Add (pc.Uid);
                _Target.AddPatchAt (pc, i++);
                copied++;
			}
            _Dataset.Refresh ();
		}

        public override void Undo()
        {
			int i = _TargetIndex < 0 ? 0 : _TargetIndex;
            int copied = 0;
            // BankNode and DeviceNode targets get the saved occupants written back at the same
            // slots; other targets lose the clones by Uid.
            if (_Target is BankNode || _Target is DeviceNode)
			{
                foreach (Patch p in _TargetRestoreList)
			    {
				    _Target.AddPatchAt (p, i++);
                    copied++;
			    }
			}
            else
			{
                foreach (uint pid in _ClonedIds)
				{
                    _Target.RemovePatchByUid (pid);
				}
			}
            _Dataset.Refresh ();
		}

        public override void Redo()
		{
			Execute ();
		}

        private List<Patch> _DropPatchList;

        private AssetNode _Target;
        private int _TargetIndex;
        private int _NumToCopy;
        private AssetCollection _Dataset;
        private List<Patch> _TargetRestoreList = new List<Patch>();
        private List<uint> _ClonedIds = new List<uint>();
    }

    /// <summary>
    /// Chooses how dragged patches are dropped and forwards every call, and its Text, to that one
    /// sub-command.
    /// </summary>
    public class ComDropPatches : UndoableCommand
    {
        public override string Text
        {
            get
            {
                if (_SubCom != null)
                {
                    return _SubCom.Text;
                }
                else
                {
                    return "drop patches";
                }
            }
        }

        public ComDropPatches (ref List<Patch> plist, AssetNode target, ref AssetCollection dataset, int index, bool hasCopyModifier)
        {
            // A drop into a bank that NodeIsCommonParent reports as parent of the dragged patches
            // is a reorder, whatever the copy modifier says.
            if (target.Type == AssetType.Bank && dataset.NodeIsCommonParent(target, plist))
            {
                _SubCom = new ComMovePatchesWithinBank (target, plist, index, dataset);
                return;
            }

            if (hasCopyModifier)
            {
                // With the copy modifier, the whole list is copied, since NumToCopy equals its
                // count; otherwise the patches are moved.
                _SubCom = new ComCopyMiscPatches (target, plist, index, plist.Count, dataset);
            }
            else
            {
                _SubCom = new ComMoveMiscPatches (target, plist, index, dataset);
            }
        }

        public override void Execute()
        {
            if (_SubCom != null)
            {
                _SubCom.Execute ();
            }
        }

        public override void Undo()
        {
            if (_SubCom != null)
            {
                _SubCom.Undo ();
            }
        }

        public override void Redo ()
        {
            if (_SubCom != null)
            {
                _SubCom.Redo ();
            }
        }

        private UndoableCommand _SubCom;
    }

    /// <summary>
    /// Moves a node under a target node and, on Undo, back to its saved parent and sibling.
    /// </summary>
    public class ComDropNode : UndoableCommand
	{
        public override string Text
        {
            get
            {
                return _text;
            }
        }

        public ComDropNode (ref AssetNode node, ref AssetCollection dataset, ref AssetNode targetNode)
        {
            _Dataset = dataset;
            _DropNode = node;
            _TargetNode = targetNode;
            // The original parent and sibling ids keep their default 0 when the node has none.
            if (_DropNode.Parent != null)
            {
                _ParentId = _DropNode.Parent.Id;
            }

            if (_DropNode.Sibling != null)
            {
                _SiblingId = _DropNode.Sibling.Id;
            }
        }

        public override void Execute()
		{
            _Dataset.DetachAssetNode (_DropNode);
            // Execute always passes sibling id 0, the same value the saved sibling id keeps when
            // the node had no sibling.
            _Dataset.ReAttachAssetNode (_DropNode, _TargetNode.Id, 0);
        }

        public override void Undo()
        {
            _Dataset.DetachAssetNode (_DropNode);
            _Dataset.ReAttachAssetNode (_DropNode, _ParentId, _SiblingId);
        }

        public override void Redo()
        {
            Execute ();
        }

        private AssetNode _DropNode;
        private AssetNode _TargetNode;
        private AssetCollection _Dataset;
        private uint _SiblingId;
        private uint _ParentId;
        private static string _text = "drop folder/bank onto folder";
	}
}
