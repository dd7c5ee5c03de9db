/*
 * Undoable commands change the asset tree and patch metadata and keep what they need to restore
 * the prior state. When the owning node is a DeviceNode, they write changed patches to the device
 * with Patch.SendToFlash. ComStack runs each command on a new worker thread. A shared queue and
 * mutex make workers run one at a time in start order, with a wait cursor shown meanwhile. The
 * undo and redo stacks change on the calling thread as soon as a worker starts, not when it
 * finishes. The file also holds the progress window's helpers and one reusable help window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Threading;

namespace WinLibrarian
{

	/// <summary>
	/// Copies a dragged node, its patches and all its descendants under a target node; the original
	/// stays where it was.
	/// </summary>
	public class ComDropNodeCopy : UndoableCommand
	{
		private AssetNode _DropNode;
		private AssetNode _TargetNode;
		private AssetNode _CopiedNode;
		private AssetCollection _Dataset;
		public override string Text
		{
			get { return _text; }
		}
		private static string _text = "drop folder/bank onto folder";

		public ComDropNodeCopy(ref AssetNode node, ref AssetCollection dataset, ref AssetNode targetNode)
		{
			_Dataset = dataset;
			_DropNode = node;
			_TargetNode = targetNode;
		}

		/// <summary>
		/// Works depth first: src's copy is created under parent's tree item and given clones of
		/// src's patches, then each child is copied under it. Tree items are created, so a call off
		/// the GUI thread reruns through the dispatcher; nested calls are already on the GUI
		/// thread. If the node cannot be created, that subtree is skipped and null returned.
		/// </summary>
		private AssetNode CopyTree(AssetNode src, AssetNode parent)
		{
			AssetNode copyNode = null;

			if (!App.OnGUIThread())
			{
				Func<AssetNode> dele = delegate() { return CopyTree(src, parent); };
				copyNode = (AssetNode)System.Windows.Application.Current.Dispatcher.Invoke(dele);
				return copyNode;
			}

			IconTreeViewItem tv_node = _Dataset.FindTreeViewItemByTag(parent.Id);
			copyNode = _Dataset.CreateNewAssetNodeIn(src.Name, src.Type, tv_node);

			if (copyNode != null)
			{
				if (src.Patches.Count > 0)
				{
					List<Patch> copied_patches = AssetNode.ClonePatchList(src);
					foreach (Patch p in copied_patches)
					{
						copyNode.AddPatch(p);
					}
				}
				AssetNode c;
				for (c = src.FirstChild; c != null; c = c.Sibling)
				{
					CopyTree(c, copyNode);
				}
			}
			return copyNode;
		}


		public override void Execute()
		{
			_CopiedNode = CopyTree(_DropNode, _TargetNode);
		}

		/// <summary>
		/// Undo detaches the copy from the last Execute; Redo copies again, so a fresh node
		/// replaces the one in _CopiedNode.
		/// </summary>
		public override void Undo()
		{
			_Dataset.DetachAssetNode(_CopiedNode);
		}

		public override void Redo()
		{
			Execute();
		}
	}

	/***********************************************************************/

	public class ComChangePatchCategory : UndoableCommand
	{
		Patch _TargetPatch;
		AssetCollection _Dataset;

		int _CatIx;
		int _PrevCatix;
		AssetNode _Parent = null;
		public override string Text
		{
			get { return _text; }
		}
		private static string _text = "change category";

		/// <summary>
		/// The new and current indexes are captured here, and the parent is looked up once. With a
		/// null patch, Execute and Undo do nothing.
		/// </summary>
		public ComChangePatchCategory(ref Patch p, string text, ref AssetCollection dataset)
		{
			_TargetPatch = p;
			_Dataset = dataset;
			_CatIx = CCategory.Get.FunctionalIndexOf(text);
			if (p != null)
			{
				_PrevCatix = p.CatIx;
				_Parent = _Dataset.FindAssetNodeById(p.ParentId);
			}
		}
		public override void Execute()
		{
			if (_TargetPatch != null)
			{
				_TargetPatch.CatIx = _CatIx;
				// Only a patch in a device bank is written to hardware; one in a folder changes in
				// memory only.
				if (_Parent is DeviceNode)
				{
					//if parent is the active bank, we need to flag the change for playback
					int parent_bank_no = _Dataset.GetDeviceNodeBankNo((DeviceNode)_Parent);
					// The device's current bank is held one higher than the node's bank number, so
					// bank 0 matches _CurrentDevBank 1. When this patch is the one playing, its
					// ASCII name and both indexes also go to the active patch; its stored slot is
					// written either way.
					if (parent_bank_no == (_Dataset._CurrentDevBank - 1) && _TargetPatch.Index == _Dataset._CurrentDevProg)
					{
						byte[] name = System.Text.Encoding.ASCII.GetBytes(_TargetPatch.Name);
						CInteropAccessor.Get().WriteMetadataToActivePatch(name, _TargetPatch.GenIx, _TargetPatch.CatIx);
					}
					Patch.SendToFlash(_TargetPatch, _Parent.GetBankno(), _TargetPatch.Index);
				}
			}
		}

		public override void Undo()
		{
			if (_TargetPatch != null)
			{
				// Swaps the indexes, runs Execute to apply the old value, then swaps back so Redo
				// applies the new value again.
				App.SwapVar<int>(ref _CatIx, ref _PrevCatix);
				Execute();
				App.SwapVar<int>(ref _CatIx, ref _PrevCatix);
			}
		}

		public override void Redo()
		{
			Execute();
		}
	}

	//------------------------------------------------------------------------------

	public class ComChangePatchGenre : UndoableCommand
	{
		Patch _TargetPatch;
		AssetCollection _Dataset;

		int _GenIx;
		int _PrevGenix;
		AssetNode _Parent = null;
		public override string Text
		{
			get { return _text; }
		}
		private static string _text = "change category";

		/// <summary>
		/// Same pattern as ComChangePatchCategory, applied to the genre index.
		/// </summary>
		public ComChangePatchGenre(ref Patch p, string text, ref AssetCollection dataset)
		{
			_TargetPatch = p;
			_Dataset = dataset;
			_GenIx = CGenre.Get.FunctionalIndexOf(text);
			if (p != null)
			{
				_PrevGenix = p.GenIx;
				_Parent = _Dataset.FindAssetNodeById(p.ParentId);
			}
		}
		public override void Execute()
		{
			if (_TargetPatch != null)
			{
				_TargetPatch.GenIx = _GenIx;
				if (_Parent is DeviceNode)
				{
					//if parent is the active bank, we need to flag the change for playback
					int parent_bank_no = _Dataset.GetDeviceNodeBankNo((DeviceNode)_Parent);
					if (parent_bank_no == (_Dataset._CurrentDevBank-1) && _TargetPatch.Index == _Dataset._CurrentDevProg)
					{
						byte[] name = System.Text.Encoding.ASCII.GetBytes(_TargetPatch.Name);
						CInteropAccessor.Get().WriteMetadataToActivePatch(name, _TargetPatch.GenIx, _TargetPatch.CatIx);
					}
					Patch.SendToFlash(_TargetPatch, _Parent.GetBankno(), _TargetPatch.Index);
				}
			}
		}

		public override void Undo()
		{
			if (_TargetPatch != null)
			{
				App.SwapVar<int>(ref _GenIx, ref _PrevGenix);
				Execute();
				App.SwapVar<int>(ref _GenIx, ref _PrevGenix);
			}
		}

		public override void Redo()
		{
			Execute();
		}
	}

	//------------------------------------------------------------------------------

	public class ComRenameAssetNode : UndoableCommand
	{
		AssetCollection _Dataset;
		string _NewName;
		string _OldName;
		AssetNode _Target;
		public override string Text
		{
			get 
			{
				// Only the Bank type gets the bank label; every other type is called a folder.
				if (_Target.Type == AssetType.Bank)
					return " rename bank";
				else 
					return " rename folder";
			}
		}
		private static string _text = "rename folder";
		
		public ComRenameAssetNode(AssetNode node, string name, ref AssetCollection dataset)
		{
			_Dataset = dataset;
			_Target = node;
			_OldName = node.Name;
			_NewName = name;
		}
		/// <summary>
		/// The model name always changes. The tree header is updated through SetHeaderText, which
		/// works from a worker thread. The header update and refresh happen only when a tree item
		/// carries this node's id.
		/// </summary>
		public override void Execute()
		{
			_Target.Name = _NewName;
			IconTreeViewItem tv_node = _Dataset.FindTreeViewItemByTag(_Target.Id);
			if (tv_node != null)
			{
				tv_node.SetHeaderText(_NewName);
				_Dataset.Refresh();
			}
		}

		public override void Undo()
		{
			_Target.Name = _OldName;
			IconTreeViewItem tv_node = _Dataset.FindTreeViewItemByTag(_Target.Id);
			if (tv_node != null)
			{
				tv_node.SetHeaderText(_OldName);
				_Dataset.Refresh();
			}
		}

		public override void Redo()
		{
			Execute();
		}
	}

	//------------------------------------------------------------------------------

	public class ComChangePatchName : UndoableCommand
	{
		Patch _TargetPatch;
		AssetCollection _Dataset;
		string _NewName;
		string _OldName;
		AssetNode _Parent = null;
		public override string Text
		{
			get { return _text; }
		}
		private static string _text = "change name";


		public ComChangePatchName(ref Patch p, string name, ref AssetCollection dataset)
		{
			// p is dereferenced here, so it must not be null when the command is built.
			_OldName = new string(p.Name.ToCharArray());
			_NewName = new string(name.ToCharArray());
			_TargetPatch = p;
			_Dataset = dataset;
			_Parent = _Dataset.FindAssetNodeById(p.ParentId);
		}
		public override void Execute()
		{
			if (_TargetPatch != null)
			{
				_TargetPatch.Name = _NewName;
				if (_Parent is DeviceNode)
				{
					//if parent is the active bank, we need to flag the change for playback
					int parent_bank_no = _Dataset.GetDeviceNodeBankNo((DeviceNode)_Parent);
					if (parent_bank_no == (_Dataset._CurrentDevBank-1) && _TargetPatch.Index == _Dataset._CurrentDevProg)
					{
						byte[] name = System.Text.Encoding.ASCII.GetBytes(_TargetPatch.Name);
						CInteropAccessor.Get().WriteMetadataToActivePatch(name, _TargetPatch.GenIx, _TargetPatch.CatIx);
					}
					Patch.SendToFlash(_TargetPatch, _Parent.GetBankno(), _TargetPatch.Index);
				}
				// Refresh runs whether or not the parent is a device bank.
				_Dataset.Refresh();
			}
		}

		public override void Undo()
		{
			if (_TargetPatch != null)
			{
				// Swaps the names, runs Execute with the old one, then swaps back for Redo.
				App.SwapVar<string>(ref _OldName, ref _NewName);
				Execute();
				App.SwapVar<string>(ref _OldName, ref _NewName);
			}
		}

		public override void Redo()
		{
			Execute();
		}
	}

	//----------------------------------------------------------------------

	public class ComMoveAssetInBank : UndoableCommand
	{
		Patch _TargetPatch;
		AssetCollection _Dataset;

		AssetNode _Parent;
		int _Dir = 0;
		public override string Text
		{
			get { return _text; }
		}
		private static string _text = "move patch";

		public ComMoveAssetInBank(ref Patch p, int dir, ref AssetCollection dataset)
		{
			_TargetPatch = p;
			_Dir = dir;
			_Dataset = dataset;
			_Parent = dataset.FindAssetNodeById(p.ParentId);
		}

		public override void Execute()
		{
			// Swaps the patch with the one in the target slot. Example: Index 3, dir +1 gives 4;
			// the patch at 4 takes Index 3, this one takes 4, and the list entries swap to match.
			// This relies on Patches[i].Index == i. A target outside 0..NumProgsPerBank-1 does
			// nothing.
			int target_ix = _TargetPatch.Index + _Dir;
			if (target_ix >= 0 && target_ix < Glob.Get().NumProgsPerBank)
			{
				Patch blocker = _Parent.Patches[target_ix];
				blocker.Index = _TargetPatch.Index;
				_TargetPatch.Index = target_ix;
				_Parent.Patches[target_ix] = _TargetPatch;
				_Parent.Patches[blocker.Index] = blocker;
				//Sync with control
				if (_Parent is DeviceNode)
				{
					// Both slots are rewritten on the device because both patches moved.
					int bankno = _Parent.GetBankno();
					Patch.SendToFlash(blocker, bankno, blocker.Index);
					Patch.SendToFlash(_TargetPatch, bankno, _TargetPatch.Index);
				}
				Window1 main = (Window1)System.Windows.Application.Current.MainWindow;
				main.RefreshSortColumn();
			}
		}
		public override void Undo()
		{
			// Negating the offset runs the same swap back, e.g. from 4 with -1 to 3; the sign is
			// then restored for Redo.
			_Dir = -_Dir;
			Execute();
			_Dir = -_Dir;
		}

		public override void Redo()
		{
			Execute();
		}
	}

	//-------------------------------------------------------------------------

	public class ComResetBank : UndoableCommand
	{
		AssetCollection _Dataset;
		AssetNode _TargetNode;
		int _BankNo = 1;

		List<Patch> _OriginalPatchlist = new List<Patch>();

		public override string Text
		{
			get { return _text; }
		}
		private static string _text = "reset bank";

		/// <summary>
		/// Duplicates are taken when the command is built, so Undo restores the bank as it was at
		/// that moment, not at Execute.
		/// </summary>
		public ComResetBank(AssetNode bank, ref AssetCollection dataset)
		{
			_TargetNode = bank;
			_Dataset = dataset;
			_BankNo = bank.GetBankno();

			foreach (Patch p in bank.Patches)
			{
				Patch copy_patch = Patch.Duplicate(p);
				_OriginalPatchlist.Add(copy_patch);
			}
		}

		public override void Execute()
		{
			// For each snapshot slot, RemovePatchByIndex runs and then the patch at that index
			// goes to the device, so a patch must remain at ix after removal.
			for (int ix = 0; ix < _OriginalPatchlist.Count; ix++)
			{
				_TargetNode.RemovePatchByIndex(ix);
				if (_TargetNode is DeviceNode)
				{
					Patch.SendToFlash(_TargetNode.Patches[ix], _BankNo, ix);
				}
			}
			_Dataset.Refresh();
		}

		/// <summary>
		/// Rebuilds the list from the snapshot in its order and sends each patch to its own Index.
		/// </summary>
		public override void Undo()
		{
			//Basically copies the original patches back in
			_TargetNode.Patches.Clear();
			foreach (Patch p in _OriginalPatchlist)
			{
				_TargetNode.Patches.Add(p);
				if (_TargetNode is DeviceNode)
				{
					Patch.SendToFlash(p, _BankNo, p.Index);
				}
			}
			_Dataset.Refresh();
		}

		public override void Redo()
		{
			Execute();
		}
	}

	//-------------------------------------------------------------------------------

	public class ComSynchronise : Command
	{
		CInteropDevice _dev;

		DateTime _start_time;
		double _sync_timeout;

		CSyncData _sync_data;
		public override string Text
		{
			get { return _utext; }
		}
		private static string _utext = "synchronise with device";

		public ComSynchronise()
		{
			_dev = CInteropAccessor.Get();
			_sync_data = ((App)System.Windows.Application.Current).SynchronisationData;
			// Allows 50 ms per program on the device; for example, 4 banks of 128 programs give
			// 25600 ms.
			_sync_timeout = 50.0 * Glob.Get().NumBanksPerDevice * Glob.Get().NumProgsPerBank;
		}

		private void SetDeviceConnectionStatus(DevConStat stat)
		{
			if (!App.OnGUIThread())
			{
				Action dele = () => SetDeviceConnectionStatus(stat);
				System.Windows.Application.Current.Dispatcher.Invoke(dele);
			}
			else
			{
				Window1 main = (Window1)System.Windows.Application.Current.MainWindow;
				main.SetDeviceConnectionStatus(stat);
			}
		}

		/// <summary>
		/// Blocks the ComStack worker it runs on. After resetting the shared sync data and
		/// requesting checksums, it polls every 10 ms until MaxedOut, disconnection or timeout.
		/// Status shows AwaitingPatches during the wait and Connected after, each with
		/// DeviceProtected added when set. A device not connected at the start just gets
		/// Disconnected.
		/// </summary>
		public override void Execute()
		{
			if (!_dev.IsConnectedToHardware())
			{
				SetDeviceConnectionStatus(DevConStat.Disconnected);
				return;
			}
			_start_time = DateTime.Now;
			_sync_data.Reset(true);
			_dev.RequestMultipleChecksumsForBank(1);
			DevConStat stat = (DevConStat)(int)(DevConStat.AwaitingPatches | (_dev.DeviceIsProtected() ? DevConStat.DeviceProtected : 0));
			SetDeviceConnectionStatus(stat);
			//------------
			int imp;
			int tot;
			while (true)
			{
				System.Threading.Thread.Sleep(10);
				if (_sync_data.MaxedOut() || !_dev.IsConnectedToHardware())
				{
					//complete
					_sync_data.GetPatchCounts(out imp, out tot);
					break;
				}
				TimeSpan duration = new TimeSpan(DateTime.Now.Ticks - _start_time.Ticks);
				if (duration.TotalMilliseconds > _sync_timeout)
				{
					_sync_data.GetPatchCounts(out imp, out tot);
					break;
				}
			}
			//Turn the state block off
			((App)System.Windows.Application.Current).SynchronisationData.Reset(false);
			//Back to action
			stat = (DevConStat)(int)(DevConStat.Connected | (_dev.DeviceIsProtected() ? DevConStat.DeviceProtected : 0));
			SetDeviceConnectionStatus(stat);
		}
	}

	//-------------------------------------------------------------------

	public class ComStack
	{
		public delegate void UndoStackChangedDelegate(object source);
		public event UndoStackChangedDelegate UndoStackChanged;

		private bool _command_active = false;

		public bool CommandActive
		{
			set { _command_active = value; }
			get { return _command_active; }
		}

		enum ComAction { Exec, Undo, Redo };

		private Stack _UndoStack = new Stack();
		private Stack _RedoStack = new Stack();
		/// <summary>
		/// Static, so every ComStack instance shares one interlock and one order queue.
		/// </summary>
		private static System.Threading.Mutex _CommandInterlock = new System.Threading.Mutex();
		/// <summary>
		/// The command workers in the order they were started. The mutex alone is not FIFO, so each
		/// worker waits until it is at the head before taking it.
		/// </summary>
		private static System.Collections.Queue _CommandOrder = new System.Collections.Queue();

		/// <summary>
		/// From a worker, the call is posted with BeginInvoke so the worker is not held up by the
		/// GUI thread; the cursor and menus change some time later. On the GUI thread it sets the
		/// wait cursor, CommandActive and menu state at once.
		/// </summary>
		private void BlockConcurrentAction(bool enable)
		{
			if (!App.OnGUIThread())
			{
				System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action<bool>(BlockConcurrentAction), enable);
			}
			else
			{
				System.Windows.Input.Mouse.OverrideCursor = enable ? System.Windows.Input.Cursors.Wait : null;
				CommandActive = enable;
				Window1 main = (Window1)System.Windows.Application.Current.MainWindow;
				main.SetInitialMenuState();
			}
		}

		private void CommandAction(Object comobj, ComAction act)
		{
			Command c = comobj as Command;
			lock (_CommandOrder)
			{
				// Each worker waits until its own thread heads the queue. The queue is not empty
				// here, since every caller enqueues the thread before starting it.
				while (_CommandOrder.Peek() != System.Threading.Thread.CurrentThread)
					System.Threading.Monitor.Wait(_CommandOrder);
			}
			// Taken only after the queue check, so holders of the mutex follow start order.
			_CommandInterlock.WaitOne(); //serialise
			BlockConcurrentAction(true);
			try
			{
				switch (act)
				{
					default:
						break;
					case ComAction.Exec:
						c.Execute();
						break;
					case ComAction.Undo:
						((UndoableCommand)c).Undo();
						break;
					case ComAction.Redo:
						((UndoableCommand)c).Redo();
						break;
				}
			}
			finally
			{
				// Runs even if the command throws: frees the mutex, removes this thread from the
				// queue and wakes every waiter so the new head can go on.
				BlockConcurrentAction(false);
				_CommandInterlock.ReleaseMutex(); //unserialise
				lock (_CommandOrder)
				{
					_CommandOrder.Dequeue();
					System.Threading.Monitor.PulseAll(_CommandOrder);
				}
			}
		}

		private void ExecTask(Object comobj)
		{
			CommandAction(comobj, ComAction.Exec);
		}

		private void UndoTask(Object comobj)
		{
			CommandAction(comobj, ComAction.Undo);
		}

		private void RedoTask(Object comobj)
		{
			CommandAction(comobj, ComAction.Redo);
		}

		public ComStack()
		{
		}

		/// <summary>
		/// Returns as soon as the worker starts. An undoable command goes on the undo stack at once
		/// and redo history is dropped; other commands, such as ComSynchronise, only run.
		/// </summary>
		public void ExecuteCommand(Command com)
		{
			System.Threading.Thread worker = new System.Threading.Thread(ExecTask);
			lock (_CommandOrder)
				_CommandOrder.Enqueue(worker);
			worker.Start(com);

			if (com is UndoableCommand)
			{
				_UndoStack.Push(com);
				_RedoStack.Clear();
				if (UndoStackChanged != null)
				{
					UndoStackChanged(this);
				}
			}
		}

		/// <summary>
		/// Moves the top command to the redo stack at once and runs its Undo on a new worker; an
		/// empty stack does nothing.
		/// </summary>
		public void Undo()
		{
			//No need to lock here I think
			if (_UndoStack.Count > 0)
			{
				UndoableCommand com = _UndoStack.Pop() as UndoableCommand;
				System.Threading.Thread worker = new System.Threading.Thread(UndoTask);
				lock (_CommandOrder)
					_CommandOrder.Enqueue(worker);
				worker.Start(com);
				_RedoStack.Push(com);
				if (UndoStackChanged != null)
				{
					UndoStackChanged(this);
				}
			}
		}


		/// <summary>
		/// Mirror of Undo: the command returns to the undo stack and its Redo runs on a worker.
		/// </summary>
		public void Redo()
		{
			if (_RedoStack.Count > 0)
			{
				UndoableCommand com = _RedoStack.Pop() as UndoableCommand;
				System.Threading.Thread worker = new System.Threading.Thread(RedoTask);
				lock (_CommandOrder)
					_CommandOrder.Enqueue(worker);
				worker.Start(com);
				_UndoStack.Push(com);
				if (UndoStackChanged != null)
				{
					UndoStackChanged(this);
				}
			}
		}

		public bool UndoAvailable
		{
			get { return _UndoStack.Count > 0; }
		}

		/// <summary>
		/// Empty when nothing can be undone, otherwise the label of the command the next Undo would
		/// run.
		/// </summary>
		public string NextUndoText
		{
			get 
			{
				if (UndoAvailable == false)
					return "";
				else
				{
					UndoableCommand c = (UndoableCommand)_UndoStack.Peek();
					return c.Text;
				}
			}
		}
		public bool RedoAvailable
		{
			get { return _RedoStack.Count > 0; }
		}

		public string NextRedoText
		{
			get
			{
				if (RedoAvailable == false)
					return "";
				else
				{
					UndoableCommand c = (UndoableCommand)_RedoStack.Peek();
					return c.Text;
				}
			}
		}
	}

	//------------------------------------------------------------------------

	/***************************** SCREEN THINGS *************************************/

	public partial class FUWindow : System.Windows.Window
	{
		private DispatcherTimer _FU_EventTimer;

		public FUWindow()
		{
			InitializeComponent();
			actionText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
			this.Closing += new System.ComponentModel.CancelEventHandler(FU_Window_Closing);
		}

		/// <summary>
		/// Closing this window shuts down the whole application.
		/// </summary>
		private void FU_Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			App app = (App)System.Windows.Application.Current;
			app.Shutdown();
		}

		private void FU_EventTimerTick(object sender, EventArgs e)
		{
			App app = (App)System.Windows.Application.Current;
			app.FU_CheckEvents();
		}

		private void FU_StopEventTimer()
		{
			if (_FU_EventTimer != null)
			{
				_FU_EventTimer.Stop();
				_FU_EventTimer.Tick -= new EventHandler(FU_EventTimerTick);
				_FU_EventTimer = null;
			}
		}

		public void FU_StartEventTimer()
		{
			// Any running timer is stopped and unhooked first, so ticks never double.
			// DispatcherTimer ticks on the GUI thread, so FU_CheckEvents runs there about every 15
			// ms.
			if (_FU_EventTimer != null) FU_StopEventTimer();
			_FU_EventTimer = new DispatcherTimer();
			_FU_EventTimer.Tick += new EventHandler(FU_EventTimerTick);
			_FU_EventTimer.Interval = new TimeSpan(0, 0, 0, 0, 15);//every 15 ms
			_FU_EventTimer.Start();
		}

		public enum FrameColor { Green, Amber, Red };

		public void FU_EnableProgressBar(bool en)
		{
			if (en)
			{
				statusProgress.IsEnabled = true;
				statusProgress.IsIndeterminate = true;
			}
			else
			{
				statusProgress.IsEnabled = false;
				statusProgress.IsIndeterminate = false;
			}
		}

		public void FU_SetActionText(string text)
		{
			actionText.Text = text;
			actionText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
		}

		public void FU_SetStatusText(string text)
		{
			statusText.Text = text;
		}

		public void FU_SetLoadText(string text)
		{
			// An empty string hides the load text and leaves its last text in place.
			if (text.Length == 0)
				loadText.Visibility = System.Windows.Visibility.Hidden;
			else
			{
				loadText.Visibility = System.Windows.Visibility.Visible;
				loadText.Text = text;
			}
		}

		public void FU_SetReportText(string text)
		{
			reportText.Text = text;
		}

		public void FU_ClearStatus()
		{
			FU_SetLoadText("");
			FU_EnableProgressBar(false);
			FU_SetReportText("");
		}

		public void FU_SetFrameColourState(FrameColor fc)
		{
			System.Windows.Media.SolidColorBrush sb = null;
			// Any value outside the three cases leaves the brush null, which clears the frame
			// background.
			switch (fc)
			{
				case FrameColor.Green:
					sb = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(131, 234, 95));
					break;
				case FrameColor.Amber:
					sb = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(250, 204, 43));
					break;
				case FrameColor.Red:
					sb = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(222, 23, 13));
					break;
			}
			panelFrame.Background = sb;
		}

		public void FU_HideStartPanel()
		{
			introBorder.Visibility = System.Windows.Visibility.Collapsed;
		}

		private void FU_goButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			App app = (App)System.Windows.Application.Current;
			app.FU_GoButtonClicked();
		}

		private void FU_exitButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			App app = (App)System.Windows.Application.Current;
			app.FU_ExitButtonClicked();
		}

	}


	/***************************** HELPER WINDOW *************************************/

	public partial class HelpWin : System.Windows.Window
	{
		private static HelpWin TheWindow = null;

		/// <summary>
		/// Creates the window on first use, owned by the main window, and returns that same
		/// instance afterwards.
		/// </summary>
		public static HelpWin Get()
		{
			if (TheWindow == null)
			{
				TheWindow = new HelpWin();
				TheWindow.Owner = System.Windows.Application.Current.MainWindow;
			}
			return TheWindow;
		}

		/// <summary>
		/// Closes the window and clears the reference so the next Get builds a new one.
		/// </summary>
		public static void Kill()
		{
			if (TheWindow != null)
			{
				TheWindow.Close();
				TheWindow = null;
			}
		}

		private HelpWin()
		{
			InitializeComponent();
		}
		private void CloseHelp_ButtonClick(object sender, System.Windows.RoutedEventArgs e)
		{
			// Hides instead of closing, so Get keeps returning this window.
			TheWindow.Hide();
		}

		private void HelpWin_Closed(object sender, EventArgs e)
		{
			// When the window is actually closed, the reference is cleared so a closed window is
			// never returned.
			TheWindow = null;
		}
	}

	/***************************** HELPER (NOT IN A WINDOW) *************************************/

	public class HelpDisplay
	{
		/// <summary>
		/// The banner is applied as the title and the text as the help.
		/// </summary>
		public HelpDisplay(string banner, string text) 
		{
			// Building a HelpDisplay shows the shared help window at once; the object itself keeps
			// nothing.
			HelpWin helper = HelpWin.Get();
			helper.Title = banner;
			helper.HelpTextBox.Text = text;
			helper.Show();
		}
	}
}
