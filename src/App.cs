/*
 * Acts as the application object for a patch librarian. It builds a tree of banks, folders and
 * patches at startup, sends editing actions through an undo/redo command stack, and exchanges
 * sysex with a connected synth through a native interop driver. Driver callbacks run off the GUI
 * thread, so they only copy their data into queues guarded by one mutex. The GUI-side Check...
 * methods later drain those queues and act on the data. Started with /PatchUploader, it instead
 * runs a timer-driven state machine that copies the factory banks into the device banks, uploads
 * each slot and verifies it by checksum.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Threading;
using System.Windows.Data;
using System.Globalization;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Threading;

namespace WinLibrarian
{
	public partial class App: Application
    {

        /// <summary>
        /// Loads preferences, static lookup data and the asset tree at startup, and later writes
        /// the tree back for exit saves and autosaves; null until a startup path creates it.
        /// </summary>
        private SLDataManager _SLDM        = null;
		/// <summary>
		/// Holds the asset tree together with the bound tree view and list view; most queries and
		/// commands in this class delegate to it, so it must exist before any GUI callback arrives.
		/// </summary>
		private AssetCollection _LibDataset = null;
		/// <summary>
		/// Assigned from CInteropAccessor.Get() during startup; several methods guard against null
		/// here, but others call it directly and rely on startup having run.
		/// </summary>
		private CInteropDevice _InteropDevice = null;
        public enum DeviceEvent { None, ArrivalDeparture, StatusChanged };
        /// <summary>
        /// Last connection state that CheckDeviceNotifications acted on; an arrival/departure event
        /// that leaves the hardware state equal to this value is ignored.
        /// </summary>
        private bool _device_already_connected = false;
        
        private bool _ForcedShutdown { get; set;}  //so we don't save the data if we've detected a fault

		// List of commands performed for undo/redo
		private ComStack _CommandStack = new ComStack();
        /// <summary>
        /// Counters for a device synchronisation: patches requested after a checksum mismatch
        /// versus prog dumps received back.
        /// </summary>
        public CSyncData SynchronisationData = new CSyncData();

        // Functions for interop thread callbacks
        private DeviceNotifyDelegate _DevNotifyHook;
        /// <summary>
        /// Each callback delegate is kept in a field because the driver holds only the raw function
        /// pointer from Marshal.GetFunctionPointerForDelegate; without a managed reference the
        /// delegate could be garbage collected while native code still calls it.
        /// </summary>
        private DeviceStatusDelegate _DevStatusHook;
        private DeviceAssetReceivedDelegate _DevAssetReceivedHook;
        private DeviceChecksumReceivedDelegate _DevChecksumReceivedHook;
        private DeviceBankChangedDelegate _DevBankChangedHook;
        private DeviceProgChangedDelegate _DevProgChangedHook;
        private InteropInternalErrorDelegate _DevInternalErrorHook;
        private MsgRelayDelegate _MsgRelayHook;

        // Multithreading support
        private Mutex _DriverInterlock = new Mutex();
        /// <summary>
        /// Filled by the interop callbacks on the driver's thread and emptied by the Check...
        /// methods; the Enqueue, Dequeue and Clear calls on these queues are each wrapped in
        /// _DriverInterlock.
        /// </summary>
        private  Queue<byte[]> _SysExPktsFromDevice = new Queue<byte[]>();
        private Queue<ChecksumStruct> _ChecksumsFromDevice = new Queue<ChecksumStruct>();
        private Queue<DeviceEvent> _EventsFromDevice = new Queue<DeviceEvent>();
        private Queue<string> _ErrorMessageFromDevice = new Queue<string>();
        /// <summary>
        /// Bank numbers arrive 1-based and program numbers 0-based; CheckPatchSelectorEvents drops
        /// values outside those ranges when it dequeues them.
        /// </summary>
        private Queue<int> _ProgChangedQueue = new Queue<int>();
        private Queue<int> _BankChangedQueue = new Queue<int>();
 
        public App ()
        {
            // Cleared first so that a normal run saves its data at exit unless a later check
            // forces a shutdown.
            _ForcedShutdown = false;

			// Check for previous instance of this app
			Process[] running = Process.GetProcessesByName ( Application.ResourceAssembly.GetName ().Name );
			// Should always be one, this one
			if ( running.Length > 1 )
			{
				// More than one process under this executable's name means another copy is already
				// running, so this one shuts down with saving suppressed.
				ForceShutdown ();
				return;
			}
		}

		public void ForceShutdown ()
		{
			// The flag must be set before Shutdown so that ShuttingDown sees it and skips writing
			// the asset file.
			_ForcedShutdown = true;
			Shutdown ();
		}

        // Properties
        public bool ComThreadActive { get { return _CommandStack.CommandActive; } }

		public bool CanUndo { get { return _CommandStack.UndoAvailable; } }

		public bool CanRedo { get { return _CommandStack.RedoAvailable; } }

		/// <summary>
		/// Called by MainWindow to establish updating of menu items
		/// </summary>
		public void SubscribeToUndoStackChanged ( ComStack.UndoStackChangedDelegate stackDelegate )
		{
			// Lets the main window update its Undo/Redo menu text whenever a command is pushed,
			// undone or redone.
			_CommandStack.UndoStackChanged += stackDelegate;
		}

		public bool CanModifySelection ()
		{
			// Return true if at least one item selected
			return _LibDataset.CanModifySelection ();
		}

        public bool CanModifySelectedPatches()
        {
            // Return true if at least one item selected
            return _LibDataset.CanModifySelectedPatches();
        }

		public bool CanModifySelectedNode ()
		{
			// Return true if at least one tree node open
			return _LibDataset.CanModifySelectedNode ();
		}

		public bool CanCutSelection ()
		{
			// Return true if at list one tree node open
			return _LibDataset.CanCutSelection ();
		}

        public bool CanCutSelectedPatches()
        {
            // Return true if at list one tree node open
            return _LibDataset.CanCutSelectedPatches();
        }

        public bool CanCutSelectedNode()
        {
            // Return true if at least one tree node open
            return _LibDataset.CanCutSelectedNode();
        }

		public bool CanCopySelection ()
		{
			// Return true if at least one tree node open
			return _LibDataset.CanCopySelection ();
		}

        public bool CanCopySelectedPatches()
        {
            // Return true if at least one tree node open
            return _LibDataset.CanCopySelectedPatches();
        }

        public bool CanCopySelectedNode()
        {
            // Return true if at least one tree node open
            return _LibDataset.CanCopySelectedNode();
        }

		public bool CanMoveDragSelection ( List<Patch> plist )
		{
			return _LibDataset.CanMoveDragSelection ( plist );
		}

		public bool CanMoveTreeSelection ( AssetNode node )
		{
			// Criteria:
			// Can only move one node at a time
			// Node can't be the root node
			// Node has to be a folder or a bank
			if ( node.Depth < 2 || node is FactoryNode || node.Locked || node is SynthNode || node is GrabNode 
				|| node.Parent.Locked )
				return false;

			// Reached only for an unlocked bank or folder at depth two or more whose parent is
			// also unlocked.
			return true;
		}
		/// <summary>
		/// Determines whether or not the given node can be dragged (manually)
		/// </summary>
        public bool CanDragAssetNode(AssetNode node)
        {
            // Depth below 2 rules out the root and its direct children; unlike
            // CanMoveTreeSelection this ignores locks, so a locked folder can still start a drag.
            if (node.Depth < 2 || node is FactoryNode || node is SynthNode || node is GrabNode)
                return false;

            return true;
        }
		public bool CanPasteSelection ()
		{
			return _LibDataset.CanPasteSelection ();
		}

        public bool CanDeleteSelection ()
        {
            return _LibDataset.CanDeleteSelection ();
        }

        public bool CanDeleteSelectedPatches()
        {
            return _LibDataset.CanDeleteSelectedPatches();
        }

        public bool CanDeleteSelectedNode()
        {
            return _LibDataset.CanDeleteSelectedNode();
        }

		public string NextUndoString { get { return _CommandStack.NextUndoText; } }

		public string NextRedoString { get { return _CommandStack.NextRedoText; } }

		public void InvokeUndo ()
		{
			// The wait cursor covers the whole synchronous undo, which may rebuild lists or talk
			// to the device, and is cleared once the stack returns.
			Mouse.OverrideCursor = Cursors.Wait;
			_CommandStack.Undo ();
			Mouse.OverrideCursor = null;
		}

		public void InvokeRedo ()
		{
			Mouse.OverrideCursor = Cursors.Wait;
			_CommandStack.Redo ();
			Mouse.OverrideCursor = null;
		}

		public List<Patch> CreatePatchListFromSysexData ( ref byte[] data )
		{
			List<Patch> plist = null;

			// The driver parses the whole buffer and returns how many patch messages it
			// recognised; zero or a negative value leaves plist null, which callers treat as a
			// load failure.
			int patch_count = _InteropDevice.IsValidPatchData ( data, data.Length );

			if ( patch_count > 0 )  // optimism
			{
				plist = new List<Patch> ();
				// Every patch message for this device has the same length, so one buffer size
				// serves for each extraction.
				int desired_len = _InteropDevice.GetPatchSysexLength ();
				for ( int i = 0; i < patch_count; i++ )
				{
					// Extract the patch data from the buffer
					byte[] one_patch = new byte[desired_len];
					// Copies the i-th sysex message of the file into one_patch; each patch gets a
					// fresh buffer so the created Patch objects do not share memory.
					_InteropDevice.ExtractOneSysexMessage ( data, i, one_patch );
					Patch p = Patch.CreateFromSysex ( ref one_patch );
                    // Index records the patch's position in the file, starting at 0.
                    p.Index = i;
					plist.Add ( p );
				}
			}
			return plist;
		}

        /// <summary>
        /// Only banks have a fixed slot count; folders always pass. A false return means the user
        /// cancelled and the caller must abort the operation.
        /// </summary>
        private bool BankOverflowCheck(AssetNode node, List<Patch> plist, int start_ix)
        {
            bool ret_stat = true;

            if (node.Type == AssetType.Bank)
            {
                // Example with 128 slots per bank: inserting 10 patches at offset 125 gives 125 +
                // 10 - 128 = 7, so the last 7 patches would not fit.
                int overflow = start_ix + plist.Count - Glob.Get().NumProgsPerBank;
                if (overflow > 0)
                {
                    MessageBoxButton buttons = MessageBoxButton.OKCancel;
                    string caption = " MiniNova - Bank size exceeded";
                    string msg = "Too many patches for bank at offset " + start_ix.ToString()+
                        ". Last " + overflow.ToString() + " will be discarded";

                    if (MessageBox.Show(msg, caption, buttons) == MessageBoxResult.Cancel)
                    {
                        ret_stat = false;
                    }
                    else
                    {
                        // Trims the caller's list in place, which is why callers that must keep
                        // the source list pass a duplicate.
                        plist.RemoveRange(plist.Count - overflow, overflow);
                    }
                }
            }

            return ret_stat;
        }

        private int FolderOverflowCheck(AssetNode node, int start_index, int count)
        {
            if (node.Type == AssetType.Bank)
            {
                int final_index = start_index + count;
                if (final_index > Glob.Get().NumProgsPerBank)
                {
                    return final_index - Glob.Get().NumProgsPerBank;
                }
            }

            return 0;
        }

		//
		// Import sysex to a specific location in a folder
		//
        public void ImportSysexToFolder(int targetindex)
        {

            // Writing into a device bank needs the flash-write check to pass first; a refusal ends
            // the import with nothing changed.
            if ( _LibDataset.CurrentAssetNode is DeviceNode && !COpCheck.CheckFlashWriteOperation("import sysex", true) )
                return;
  
            IconTreeViewItem it = _LibDataset.VisualTree.SelectedItem as IconTreeViewItem;
            if (it != null)
            {
                AssetNode node = null;
                // Tree items carry the asset node Id in their Tag, which is how the visual
                // selection is mapped back to the data node.
                node = _LibDataset.FindAssetNodeById((UInt32)it.Tag);

                if (node != null)
                {
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.DefaultExt = ".syx";
                    dlg.Filter = "MIDI SysEx files (.syx)|*.syx";

                    if (dlg.ShowDialog() == true)
                    {
                        List<Patch> plist;
                        if (GetPatchListFromSysExFile(dlg.FileName, out plist) == true)
                        {
                            // A bank that would overflow either gets the tail trimmed from plist
                            // or, on Cancel, the import stops here.
                            if (!BankOverflowCheck(node, plist, targetindex))
                                return;


                            // Runs as a command so the import can be undone; targetindex is the
                            // slot the first imported patch lands in.
                            _CommandStack.ExecuteCommand(new ComImportSysex(ref plist, node, ref _LibDataset, targetindex));
                        }
                    }
                }
            }
        }

		//
		// Given a file name return a patchlist
		//
		public bool GetPatchListFromSysExFile ( string filename, out List<Patch> plist )
		{
			// Returns false with plist null on any failure, and shows one message box for an empty
			// file, unreadable data or a thrown exception alike.
			bool successful = false;
			plist = null;
			try
			{
				byte[] data = System.IO.File.ReadAllBytes ( filename );
				if (data.Length != 0)
				{
					plist = CreatePatchListFromSysexData ( ref data );
					if (plist != null)
					{
						successful = true;
					}
				}
			}
			catch
			{
                // Any exception from reading or parsing, such as a missing or locked file, is
                // turned into the generic failure message below.
                plist = null;
			}
			if ( !successful )
				MessageBox.Show ( "Failed to load sysex file", "MiniNova Librarian" );

			return successful;
		}

		//
		// Process a patch list dropped from the GUI
		//
		public void PatchListDrop(int index, ref List<Patch> plist)
        {
			// The drop goes to whatever node is current in the tree, not to a node identified by
			// the drag source.
			AssetNode target = _LibDataset.CurrentAssetNode;
			
			if ( _LibDataset.CurrentAssetNode is DeviceNode && !COpCheck.CheckFlashWriteOperation ( "DropPatch",true) )
				return;

            // The overflow check uses the first selected list row as the start slot and may trim
            // plist before the command receives it.
            if (!BankOverflowCheck(target, plist, _LibDataset.GetFirstSelectedIndex())) 
                return;

			// Check for contents length
			_CommandStack.ExecuteCommand ( new ComDropPatches ( ref plist, target, ref _LibDataset, index, 
                (Keyboard.Modifiers == ModifierKeys.Control)) );
        }

        //
		// Patch list passed by drag/drop
		//
        public void DropSysexPatches(int index, ref List<Patch> plist, UInt32 dst_id)
        {
			// A dst_id of 0 means the drop landed in the list view, so the currently open node is
			// the target; otherwise the Id names a tree node.
			AssetNode target = (dst_id==0) ? _LibDataset.CurrentAssetNode : FindAssetByTag (dst_id);

			// Qualify destination.
			if ( target == null || plist.Count <= 0 || !target.CanModifyContents || !target.CanAddContents )
				return;

			if ( target is DeviceNode && !COpCheck.CheckFlashWriteOperation ( "drop sysex",true) )
				return;


			// Make a copy, for the sake of flipping the Binding's underlying datacontext instance
			// This isn't required, but the changed bit doesn't trigger unless we do this (in this particular scenario)
			// This only applies to the datacontext that is actually displayed in the VisualList, the plist below is the underlying list,
			// that is only at this point just being used to populate the GUI easier.
			if (target.Type == AssetType.Bank)
            {
				// Only the copy is trimmed by the overflow check below, so the caller's plist
				// keeps all its patches.
				List<Patch> plistCopy = DuplicatePatchlist ( plist );

				if ( !BankOverflowCheck ( target, plistCopy, index ) )
					return;
				_CommandStack.ExecuteCommand ( new ComImportSysex ( ref plistCopy, target, ref _LibDataset, index ) );
			}
			else
			{
				_CommandStack.ExecuteCommand ( new ComImportSysex ( ref plist, target, ref _LibDataset, index ) );
			}
        }

		//
		// Generate a file name for sysex import from tree selection
		//
        public string GenerateSysexFileNameFromTree(IconTreeViewItem it)
        {
            // Builds "Parent_Node.syx" from the selected tree item, for example parent "User" and
            // node "Pads" give "User_Pads.syx"; the top node gets no prefix.
            string file_name = "";

            AssetNode node = null;
            AssetNode parent = null;

            if (it != null)
            {
                node = _LibDataset.FindAssetNodeById((UInt32)it.Tag);
                parent = node.Parent;
            }
            if (parent != null)
            {
                file_name = parent.Name + "_";
            }

            file_name += node.Name + ".syx";

            // Characters that are awkward or invalid in file names become "%", so "A/B" yields
            // "A%B".
            return ReplaceBothersInString ( file_name, "\n\t\r()<>/\\\":'", "%" );
        }

        /// <summary>
        /// Produces DD_Month_YYYY__hh.mm.ss, with day, hour, minute and second padded to two digits
        /// and the month name taken from the current culture.
        /// </summary>
        private string DateTimeToFilenameString()
        {
            DateTime now = DateTime.Now;
            StringBuilder sb = new StringBuilder();
            string month_name = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.MonthNames[now.Month - 1];
            sb.AppendFormat("{0:D2}_{1}_{2}__", now.Day, month_name, now.Year);
            sb.AppendFormat("{0:D2}.{1:D2}.{2:D2}", now.Hour, now.Minute, now.Second);
            return sb.ToString();
        }
		//
		// Export from the current tree selection, entire folder, entire bank
		//
		public void ExportTreeToSysex ()
		{
			AssetNode node = null;
			IconTreeViewItem it = _LibDataset.VisualTree.SelectedItem as IconTreeViewItem;
			if ( it != null )
			{
				node = _LibDataset.FindAssetNodeById ( (UInt32)it.Tag );
			}
			// && binds tighter than ||, so an empty selection is rejected unless it is the synth
			// node, whose patches live in its child banks.
			if ( it == null || node == null || node.Patches.Count == 0 && !( node is SynthNode ) )
			{
				MessageBox.Show ( "No items to export in current selection", "MiniNova" );
				return;
			}

			SaveFileDialog dlg = new SaveFileDialog ();
			if ( node is SynthNode )
			{
				// A whole-synth export is named by timestamp, while any other node is named after
				// its position in the tree.
				dlg.FileName = "MiniNova_" + DateTimeToFilenameString ();
			}
			else
			{
				dlg.FileName = GenerateSysexFileNameFromTree ( it );
			}
			dlg.DefaultExt = ".syx";
			dlg.Filter = "MIDI SysEx files (.syx)|*.syx";

			if ( dlg.ShowDialog () == true )
			{
				if ( node is SynthNode )
				{
					ExportSynthBanksToSysexFile ( node as SynthNode, dlg.FileName );
				}
				else
				{
					int bankno = 0;

					// Device banks and factory banks keep their own bank number in the exported
					// sysex; patches from ordinary folders are written with bank 0.
					if ( node is DeviceNode || node.Type == AssetType.Bank && node.Parent is FactoryNode )
					{
						bankno = node.GetBankno ();
					}
					// Programs are numbered from 0 in list order.
					WritePatchesToSysexFile ( node.Patches, dlg.FileName, bankno, 0 );
				}
			}
		}

		//
		// Serialise one bank to the connected device
		//
		public void SendBankToDevice(int bankno)
		{
			// Only a BankNode selection is sent; any other selection is silently ignored.
			IconTreeViewItem it = _LibDataset.VisualTree.SelectedItem as IconTreeViewItem;
			AssetNode node = null;

			if ( it != null )
			{
				node = _LibDataset.FindAssetNodeById ( (UInt32)it.Tag );
			}

			if ( it != null && node != null && node is BankNode )
			{
				SendBankToDevice ( node, bankno );
			}
		}

		//
		// Reset bank to factory content
		//
		public void ResetBank()
		{
			IconTreeViewItem it = _LibDataset.VisualTree.SelectedItem as IconTreeViewItem;
			AssetNode node = null;
			if ( it != null )
			{
				node = _LibDataset.FindAssetNodeById ( (UInt32)it.Tag );
			}

			// Locked banks and non-bank nodes cannot be reset; device banks also need the
			// flash-write check.
			if ( node != null && node.Type == AssetType.Bank && !node.Locked )
			{
				if ( node is DeviceNode && !COpCheck.CheckFlashWriteOperation ( "Reset Bank", true ) )
					return;

				_CommandStack.ExecuteCommand ( new ComResetBank ( node, ref _LibDataset ) );
			}
		}

		public void CheckInteropErrors ()
        {
            // Shows at most one queued driver error per call; the rest wait for later calls.
            if(_ErrorMessageFromDevice.Count > 0)
            {
                _DriverInterlock.WaitOne ();
                string errmsg = _ErrorMessageFromDevice.Dequeue ();
                _DriverInterlock.ReleaseMutex ();
                MessageBox.Show ( "System error\n\n" + errmsg + "\n\nYou are advised to restart the Librarian", "MiniNova Librarian",
                MessageBoxButton.OK, MessageBoxImage.Stop );
            }
        }

        public bool DeviceAlreadyConnected
        {
            get
            {
                return _device_already_connected;
            }
            set
            {
                _device_already_connected = value;
            }
        }

		public void CheckDeviceNotifications()
        {
            while (_EventsFromDevice.Count > 0)
            {
                // The mutex is held only for the dequeue so the driver thread is never blocked
                // while dialogs or tree updates run.
                _DriverInterlock.WaitOne();
                DeviceEvent evt = _EventsFromDevice.Dequeue();
                _DriverInterlock.ReleaseMutex();
                Window1 win1 = MainWindow as Window1;
                switch (evt)
                {
                    case DeviceEvent.ArrivalDeparture:
                        // Check against current state
                        CInteropDevice driver = CInteropAccessor.Get();
                        bool connected = driver.IsConnectedToHardware();
                        // The XOR is false when the hardware state equals the last recorded one;
                        // the method then returns, leaving any remaining queued events for a later
                        // call.
                        if(!(connected ^ DeviceAlreadyConnected))
                            return;

                        // Enables or collapses the device branch of the tree and the device
                        // buttons to match the new state.
                        SetDeviceRootEnable ();
                        win1.SetUpDownGrabButtonEnable ( connected );
						win1.EnableBlankButton ( connected );

						if ( connected )
                        {
                            // On connect, the device is asked for its current bank/program so the
                            // matching patch can be highlighted, and the bank icons show whether
                            // flash is protected.
                            driver.RequestCurrentPatchSelection();
                            SetProtectedIconsState(CInteropAccessor.Get().DeviceIsProtected());
                        }
                        else
                        {
							// On disconnect no device patch can be active, so the highlight is
							// cleared.
							SetAsActivePatch ( null );
                        }

                        DeviceAlreadyConnected = connected;
                        win1.SetInitialMenuState();
                        // Records the new state before syncing, then runs the sync command, which
                        // compares checksums with the device and pulls any patch that differs.
                        SyncWithDeviceBanks ();

						// Achieve refresh
						_LibDataset.Refresh ();
                        break;

                    case DeviceEvent.StatusChanged:
                        bool protect = CInteropAccessor.Get().DeviceIsProtected();
                        // A status event implies the device is connected; the Protected flag is
                        // added to the status only when flash protection is on.
                        DevConStat stat = DevConStat.Connected | (protect ? DevConStat.Protected : 0);
                        SetProtectedIconsState(protect);
                        win1.SetDeviceConnectionStatus(stat);
                        break;
                }
            }
        }
        //
        //        P A T C H    C L I P B O A R D    S U P P O R T
        //
        public bool PatchClipboardIsEmpty
		{
			get 
			{
				// Reports whether anything has been copied or cut into the shared paste buffer.
				return _LibDataset.PasteBuffer.IsEmpty;
			}
		}

		#region Add Folder methods
		public void CopySelectedNode ()
		{
			AssetNode node = _LibDataset.CurrentAssetNode;

			if ( node != null )
			{
				// Copying only records the node in the paste buffer and is not a command, so it
				// leaves no undo entry.
				_LibDataset.PasteBuffer.Node = node;
			}
		}

		public void CutSelectedNode ()
		{
			AssetNode node = _LibDataset.CurrentAssetNode;

			// Can't remove contents of device banks
			if ( node != null && node.CanModify && node.CanDelete )
			{
				// Cut runs as a command, so it can be undone; nodes that cannot be modified or
				// deleted are left alone.
				_CommandStack.ExecuteCommand ( new ComCutSelectedFolder ( ref _LibDataset ) );
			}
		}

		/// <summary>
		/// Rename a folder via drop on the tree or some other manual UI
		/// </summary>
		public void RenameNode ( AssetNode node, string name )
		{
			// Nodes that cannot be modified keep their name; otherwise the rename runs as an
			// undoable command.
			if ( node.CanModify )
			{
				this._CommandStack.ExecuteCommand ( new ComRenameAssetNode ( node, name, ref this._LibDataset ) );
			}
		}

		public void RenameSelectedNode ()
		{
			AssetNode node = _LibDataset.CurrentAssetNode;
			
			if ( node.CanModify )
			{
				string artype = node.Type == AssetType.Bank ? "bank" : "folder";
				string msg = string.Format ( "Please enter new name for {0} \"{1}\"", artype, node.Name );
				StringFromUser box = new StringFromUser ();
				
				// A null result from the name box is treated as cancel and leaves the node
				// unchanged.
				string name = box.Get ( msg, node.Name );
				
				if ( name != null )
				{
					_CommandStack.ExecuteCommand ( new ComRenameAssetNode ( node, name, ref _LibDataset ) );
				}
			}
		}

        public void DeleteSelectedNode()
        {
            AssetNode node = _LibDataset.CurrentAssetNode;

            // Can't delete parent nodes
            if (node.CanModify && node.CanDelete )
            {
                string name = "Are you sure you want to delete " + ((node.Type == AssetType.Bank) ? "Bank " : "Folder ") + node.Name + " and all its contents?";
                MessageBoxButton buttons = MessageBoxButton.YesNo;
                string caption = "MiniNova Librarian - confirmation required";
                if (MessageBox.Show(name, caption, buttons) == MessageBoxResult.Yes)
                {
                    // The delete happens only after the user confirms, and runs as a command so it
                    // can be undone.
                    _CommandStack.ExecuteCommand(new ComDeleteSelectedFolder(ref _LibDataset));
                }
            }
        }

        public void DeleteSelectedPatches()
        {
            // Save the first selected index
            if (_LibDataset.VisualList.SelectedItems.Count > 0)
            {
                // The list row, captured before the delete, since the selection changes
                // afterwards. Deleting from row 5 reselects row 4; deleting from row 0 reselects
                // row 0.
                int firstIndex = _LibDataset.GetFirstSelectedIndex();

                // Can't remove contents of device banks
                if (_LibDataset.CanDeleteSelection() )
                {
                    // If any selected patch lives in a device bank, the flash-write check must
                    // pass before anything is deleted.
                    if ( _LibDataset.SelectionContainsDevicePatch() && !COpCheck.CheckFlashWriteOperation ( "Delete patches", true ) )
						return;

                    // At least one patch selected and node is not device node
                    _CommandStack.ExecuteCommand(new ComDeleteSelectedPatches(ref _LibDataset));

                    // Select nearest item
                    if (firstIndex > 0)
                    {
                        firstIndex--;
                    }
                    // After the delete, the row above the old first selection is selected, and the
                    // active patch follows it if that row holds a patch.
                    _LibDataset.VisualList.SelectedIndex = firstIndex;
                    Patch p = _LibDataset.VisualList.SelectedItem as Patch;
                    if (p != null)
                    {
                        _LibDataset.SetSelectedPatch(p);
                    }
                }

            }
        }

        public void CopySelectedPatches()
        {
            // Copying runs through the command stack, unlike CopySelectedNode.
            _CommandStack.ExecuteCommand(new ComCopySelectedPatches(_LibDataset));
        }

		public void CutSelectedPatches ()
		{
			AssetNode node = _LibDataset.CurrentAssetNode;
			if ( _LibDataset.VisualList.SelectedItems.Count > 0 && node.CanRemoveContents )
			{
				// Cut needs a selection and a node whose contents may be removed.
				_CommandStack.ExecuteCommand ( new ComCutSelectedPatches ( ref _LibDataset ) );
			}
		}

		public void Paste (bool UseListIndex)
		{
			AssetNode node = _LibDataset.CurrentAssetNode;

			// Patch paste?
			int idx = UseListIndex ? Math.Max (0,_LibDataset.GetFirstSelectedIndex()) : 0;
			// GetFirstSelectedIndex may return a negative value, which the Max clamps to slot 0;
			// without UseListIndex the paste always starts at slot 0.
			if (_LibDataset.PasteBuffer.Type == CPasteBuffer.PasteType.PatchList)
			{
				// Can't add folders to device banks
				if ( node is DeviceNode && !COpCheck.CheckFlashWriteOperation ( "paste patch",true) )
					return;

				if ( node.CanAddContents )
                {
					// A duplicate list is used so that a bank overflow trims only this paste,
					// leaving the paste buffer intact for later pastes.
					List<Patch> plist = DuplicatePatchlist(_LibDataset.PasteBuffer.Patches);
					if (BankOverflowCheck(node, plist, idx))
					{
						_CommandStack.ExecuteCommand(new ComPastePatchlist(plist, idx, ref _LibDataset));
					}
				}
			}
			else
			{
				// Node paste
				if ( node.CanAddSubfolder )
				{
					// A node that takes subfolders receives the copied node itself as a child.
					_CommandStack.ExecuteCommand ( new ComPasteNode ( _LibDataset.PasteBuffer.Node, ref _LibDataset ) );
				}
				else if (node.CanAddContents && _LibDataset.PasteBuffer.Node.Patches.Count>0)
				{
					// Paste patchlist
					List<Patch> plist = DuplicatePatchlist(_LibDataset.PasteBuffer.Node.Patches);
					// A node that takes only contents, such as a bank, receives the copied node's
					// own patches as a flat list, trimmed to fit if it is a bank.
					if (BankOverflowCheck(node, plist, idx))
					{
						_CommandStack.ExecuteCommand(new ComPastePatchlist(plist, idx, ref _LibDataset));
					}
				}
			}
		}

		public void SendNullPatchToRam ()
		{
			// CNullPatch supplies the init patch loaded at startup; listening to it sends it to
			// the synth's RAM, clearing the sound being edited.
			Patch p = CNullPatch.Get ();
			ListenToPatch ( ref p );
		}

		#endregion


		#region Add Folder methods

		/// <summary>
		/// Used in DropNodeOnNode to populate a new patchlist with the patches the node it has access to, as well as recursively looking at its children
		/// </summary>
		public static void BuildPatchListFromNode ( AssetNode node, List<Patch> plist )
		{
			// Adds the node's own patches first, then each child subtree depth-first in sibling
			// order, so a folder whose subfolders A and B hold 2 and 3 patches yields its own
			// patches, then A's 2, then B's 3.
			plist.AddRange ( node.Patches );
			for ( AssetNode child = node.FirstChild; child != null; child = child.Sibling )
			{
				BuildPatchListFromNode ( child, plist );
			}
		}

		public static bool CanMoveNodeOnNode(AssetNode dst, AssetNode src)
		{
			// Banks and device banks hold only patches, so a node dropped on them is flattened
			// into its patches instead of being moved.
			return !( dst is BankNode || dst is DeviceNode );
		}

		/// <summary>
		/// Support Drop onto an IconTreeViewItem in the GUI
		/// </summary>

		public void DropNodeOnNode ( AssetNode src, UInt32 dst_id )
		{
			// Drop onto folder
			AssetNode dst = FindAssetByTag ( dst_id );
			// CanDropOnNode also rejects drops of a node into itself or its own descendants.
			if ( CanDropOnNode ( dst, src, true ) )

			{
                // if the user is trying to drop a patchlist directly onto a bank,
                // be sure that the bank has size, then pull all the patches out and 
                // request it just execute it as a patch list drop

                if (!CanMoveNodeOnNode(dst, src) ) /* eg drop folder on a bank asset */
                {
					if ( dst is DeviceNode && !COpCheck.CheckFlashWriteOperation ( "drop on bank", true ) )
						return;
                    
                    // The whole source subtree is flattened so its patches can be copied into the
                    // bank's fixed slots.
                    List<Patch> plist = new List<Patch>();

                    BuildPatchListFromNode(src, plist);

                    int insertCount = plist.Count;
                    bool doInsert = true;

                    // Copying starts at slot 0 and is limited to the destination's current patch
                    // count, so 150 dropped patches on a bank holding 128 copy only the first 128
                    // once the user agrees.
                    if (plist.Count > dst.Patches.Count)
                    {
                        if (dst is DeviceNode || dst is BankNode)
                        {
                            insertCount = dst.Patches.Count;
                            
                            StringBuilder sb = new StringBuilder();
                            sb.AppendFormat("More patches have been dropped than will fit on the bank, the first {0} patches will be copied across. Do you want to continue?", insertCount);
                            MessageBoxResult overflow_result = MessageBox.Show(sb.ToString(),
                                "Drop patches", MessageBoxButton.YesNo);

                            if (overflow_result == MessageBoxResult.Yes)
                                doInsert = true;
                            else if (overflow_result == MessageBoxResult.No)
                                doInsert = false;
                        }
                        
                    }

                    if (doInsert)
                    {
						Mouse.OverrideCursor = Cursors.Wait;

						// A single undoable command copies insertCount patches from the start of
						// plist into the destination starting at slot 0.
						_CommandStack.ExecuteCommand(new ComCopyMiscPatches(dst, plist, 0, insertCount, _LibDataset));

						Mouse.OverrideCursor = null;
                    }                  
                }
                else
                {
                    // Ctrl or a bank source copies the node, leaving the original in place;
                    // otherwise the node is moved.
                    if (Keyboard.Modifiers == ModifierKeys.Control || src.Type == AssetType.Bank)
                        _CommandStack.ExecuteCommand(new ComDropNodeCopy(ref src, ref _LibDataset, ref dst));
                    else
                        _CommandStack.ExecuteCommand(new ComDropNode(ref src, ref _LibDataset, ref dst));
                }
			}
		}
		#endregion

		public bool IsConnectedToDevice()
		{
			// False when no driver was obtained as well as when the hardware is absent.
			if ( _InteropDevice != null && _InteropDevice.IsConnectedToHardware () )
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Copy the sysex in the current node to its metadata equivalent
		/// </summary>
		public void CopySysexToMetadata ()
		{
			// Both directions act on the current node; only this one refreshes the views
			// afterwards.
			_LibDataset.CurrentAssetNode.UpdateMetadataFromSysex ();
			_LibDataset.Refresh ();
		}
		/// <summary>
		/// Copy the metadata in the current node to its sysex equivalent
		/// </summary>
		public void CopyMetadataToSysex ()
		{
			_LibDataset.CurrentAssetNode.UpdateSysexFromMetadata ();
		}

		internal void RefreshAssets()
		{
			_LibDataset.Refresh ();
		}


#region Patch Upload Feature
/// <summary>
/// Uploader states. A normal run goes Initialising, Start, Connect, Unlock, Load, Verify, then
/// DoneGood, DoneFail or Timeout, and then WaitNext. DevAwol and DevProt report an interruption and
/// lead back to Start.
/// </summary>
private enum FuState
{
    Initialising,
    Start,
    Connect,
    Unlock,
    Load,
    Verify,
    DoneGood,
    DoneFail,
    DevAwol,
    DevProt,
    Timeout,
    Quit,
    WaitNext,
    NoState
};
/// <summary>
/// Per-slot bit flags: SENT when a patch was sent, then OK or FAIL added when its checksum comes
/// back. A verified slot holds exactly SENT|OK.
/// </summary>
private enum CheckBits { CLEAR = 0, SENT = 1, OK = 2, FAIL = 4 };
        private bool _FU_GoButtonClicked = false;
        private bool _FU_ExitButtonClicked = false;
        /// <summary>
        /// Set by the /LoopTest argument: the uploader repeats on the same device every few seconds
        /// and reports memory use on each pass.
        /// </summary>
        private bool _FU_LOOP_TEST = false;
        private int _FU_LoopCount = 0;
        private int _FU_PassCount = 0;
        private Int64 _FU_PreviousMemoryUsage = 0;
        private Int64 _FU_MaxMemoryUsage = 0;
private FuState _FU_State = FuState.Start;
        private FuState _FU_PreviousState = FuState.Start;
        /// <summary>
        /// Highest program number seen in a checksum for each bank, -1 before any arrives; a
        /// complete bank ends at the last slot index.
        /// </summary>
        private int[] _FU_BankChecks;
        /// <summary>
        /// Indexed [bank, program] with 0-based numbers for both.
        /// </summary>
        private CheckBits[,] _FU_Bits;
        
        private FUWindow _FU_Window;
        
        /// <summary>
        /// Upload cursor: the bank being sent and the next program to send in it, both reset to 0
        /// by FU_InitStates.
        /// </summary>
        private int _FU_CurrentLoadBank = -1;
        private int _FU_NextLoadProg = -1;
        private int _FU_PatchSentCount = -1;
        private int _FU_ChecksumsReceivedCount = -1;
        private int _FU_ChecksumErrorCount = -1;
        private bool _FU_DeviceConnected = false;
        /// <summary>
        /// Restarted on entry to Verify and on every checksum received, so the timeout measures
        /// silence rather than total verify time.
        /// </summary>
        private DateTime _FU_VerifyTimeoutStartTime = DateTime.MinValue;
        private DateTime _FU_WaitEntryTime = DateTime.MinValue;
        private bool _FU_DeviceProtected = true;

        private void FU_StartupSequence(StartupEventArgs sae)
        {
            // Hide the main window
            Window1 win1 = MainWindow as Window1;
            // The uploader uses its own window; the librarian's main window stays hidden for the
            // whole run.
            win1.Visibility = Visibility.Hidden;

            // Create the arrays to hold patch data
            Glob.Init(true);

            // Consume the args
            if (sae.Args.Length > 1 && sae.Args[1] == "/LoopTest")
            {
                // Only the second command-line argument is checked, the first being /PatchUploader
                // itself.
                _FU_LOOP_TEST = true;
            }

            // 2D array arrangement banks x progs
            _FU_BankChecks = new int[Glob.Get().NumBanksPerDevice];
            // Both arrays are sized from Glob's bank and program counts, so Glob.Init must run
            // before this.
            _FU_Bits = new CheckBits[Glob.Get().NumBanksPerDevice, Glob.Get().NumProgsPerBank];
            
            _FU_Window = new FUWindow();
            _FU_Window.Show();
            _FU_Window.FU_EnableProgressBar(false);

            // Set up front so that no exit path in the uploader writes the asset file back.
            _ForcedShutdown = true;

            // Read data
            IntPtr func_ptr;
            try
            {
                string da_path = GetAppDataPath();
                string static_path = GetAppStaticsPath();
                _SLDM = new SLDataManager(static_path, da_path);
            }
            // Hopefully we won't need this now
            catch (QuitException)
            {
                _ForcedShutdown = true;
                Application.Current.Shutdown();
                return;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "MiniNova Patch Loader",
                    MessageBoxButton.OK);
                _ForcedShutdown = true;
                Application.Current.Shutdown();
                return;
            }
            // Preferences are loaded before static data and before the asset tree is created from
            // them.
            _SLDM.LoadPreferences();

            _SLDM.LoadStaticData(CGenre.Get.LCIS, CCategory.Get.LCIS);
            CNullPatch.LoadFromFile(GetInitPatchPath());

            _LibDataset = new AssetCollection();
            _LibDataset.AssetTree = _SLDM.CreateAssetTree();

            // We need this prior to the MIDI thread startup
            FU_CopyFactoryToDevice();

            // Interop
            _InteropDevice = CInteropAccessor.Get();
            // The uploader registers only the connection, status, asset and checksum callbacks;
            // program and bank change and driver errors are not hooked in this mode.
            _DevNotifyHook = new DeviceNotifyDelegate(DeviceNotificationReceived);
            func_ptr = Marshal.GetFunctionPointerForDelegate(_DevNotifyHook);
            _InteropDevice.RegisterDeviceNotificationCallback(func_ptr);

            _DevStatusHook = new DeviceStatusDelegate(DeviceStatusReceived);
            func_ptr = Marshal.GetFunctionPointerForDelegate(_DevStatusHook);
            _InteropDevice.RegisterStatusChangedCallback(func_ptr);

            _DevAssetReceivedHook = new DeviceAssetReceivedDelegate(DeviceAssetReceived);
            _DevChecksumReceivedHook = new DeviceChecksumReceivedDelegate(DeviceChecksumReceived);
            
            // These callback functions must be registered
            func_ptr = Marshal.GetFunctionPointerForDelegate(_DevAssetReceivedHook);
            _InteropDevice.RegisterAssetReceivedCallback(func_ptr);            

            func_ptr = Marshal.GetFunctionPointerForDelegate(_DevChecksumReceivedHook);
            _InteropDevice.RegisterChecksumReceivedCallback(func_ptr);

            _FU_PreviousState = FuState.NoState;
            _FU_State = FuState.Initialising;
            // A device already connected at startup will not raise an arrival event, so its status
            // is requested now to learn its protection state.
            _FU_DeviceConnected = _InteropDevice.IsConnectedToHardware();
            if (_FU_DeviceConnected)
            {
                _InteropDevice.RequestDeviceStatus();
            }

            // Timer setup
            _FU_Window.FU_StartEventTimer();

        }

        private void FU_CheckNotifications()
        {
            // The previous values let the status text change only when the connection or
            // protection state actually changes.
            bool was_connected = _FU_DeviceConnected;
            bool was_protected = _FU_DeviceProtected;

            while (_EventsFromDevice.Count > 0)
            {
                _DriverInterlock.WaitOne();
                DeviceEvent evt = _EventsFromDevice.Dequeue();
                _DriverInterlock.ReleaseMutex();
                {
                    switch (evt)
                    {
                        case DeviceEvent.ArrivalDeparture:
                            _FU_DeviceConnected = _InteropDevice.IsConnectedToHardware();
                            if (_FU_DeviceConnected)
                            {
                                _FU_DeviceProtected = _InteropDevice.DeviceIsProtected();
                            }
                            else
                            {
                                // With no device attached, protection is assumed on so no state
                                // treats an absent device as writable.
                                _FU_DeviceProtected = true;
                            }
                            break;

                        case DeviceEvent.StatusChanged:
                            _FU_DeviceProtected = _InteropDevice.DeviceIsProtected();
                            break;
                    }
                }
            }
            // Detect external change
            if (was_connected != _FU_DeviceConnected || was_protected != _FU_DeviceProtected)
            {
                // The three status texts cover: no device, connected without protection, connected
                // with protection.
                if (!_FU_DeviceConnected)
                {
                    _FU_Window.FU_SetStatusText("No device");
                }
                else if (!_FU_DeviceProtected)
                {
                    _FU_Window.FU_SetStatusText("Connected");
                }
                else
                {
                    _FU_Window.FU_SetStatusText("Connected|Protected");
                }
            }
        }

        private void FU_InitStates()
        {
            // Starts the upload at bank 0 slot 0 and marks every slot CLEAR with no checksums
            // seen.
            _FU_CurrentLoadBank = 0;
            _FU_NextLoadProg = 0;
            _FU_PatchSentCount = 0;
            for (int i = 0; i < Glob.Get().NumBanksPerDevice; i++)
            {
                _FU_BankChecks[i] = -1;
                for (int j = 0; j < Glob.Get().NumProgsPerBank; j++)
                {
                    _FU_Bits[i, j] = CheckBits.CLEAR;
                }
            }
            _FU_ChecksumsReceivedCount = 0;
            _FU_ChecksumErrorCount = 0;

            // Clear out the stale queues, ready for start of this run
            _DriverInterlock.WaitOne();
            // Clears checksums and packets left from a previous run so they are not counted
            // against this one.
            _ChecksumsFromDevice.Clear();
            _DriverInterlock.ReleaseMutex();
            _DriverInterlock.WaitOne();
            _SysExPktsFromDevice.Clear();
            _DriverInterlock.ReleaseMutex();

            _FU_Window.FU_EnableProgressBar(false);

            _FU_Window.FU_SetLoadText("");
            _FU_Window.FU_SetReportText(" Info");
            _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Amber);
        }
        public void FU_GoButtonClicked()
        {
            // The button handlers only set flags; the timer-driven state machine picks them up on
            // its next tick.
            _FU_GoButtonClicked = true;
        }
        public void FU_ExitButtonClicked()
        {
            _FU_ExitButtonClicked = true;
        }

        private FuState FU_DoInitialise()
        {
            if (_FU_ExitButtonClicked)
            {
                // Shutdown only requests the application exit; this tick still returns a state.
                Shutdown();
            }
            if (_FU_GoButtonClicked)
            {
                _FU_Window.FU_HideStartPanel();
                return FuState.Start;
            }
            return FuState.Initialising;
        }

        private FuState FU_DoStart()
        {
            // Counters are reset each time Start is reached from another state; as Start always
            // moves on to Connect, that is every new run.
            if (_FU_PreviousState != FuState.Start)
            {
                FU_InitStates();
            }
            _FU_DeviceConnected = _InteropDevice.IsConnectedToHardware();

            return FuState.Connect;
        }

        private FuState FU_DoConnect()
        {
            if (_FU_DeviceConnected)
            {
                return FuState.Unlock;
            }

            // The prompt is written once on entry to Connect, and the state then polls each tick
            // until a device appears.
            if (_FU_PreviousState != FuState.Connect)
            {
                string act = "  Please connect an MiniNova\n  to start a patch upload";
                _FU_Window.FU_SetActionText(act);
            }

            return FuState.Connect;
        }

        private FuState FU_DoUnlock()
        {
            if (!_FU_DeviceConnected)
            {
                return FuState.DevAwol;
            }

            if (!_FU_DeviceProtected)
            {
                return FuState.Load;
            }

            if (_FU_PreviousState != FuState.Unlock)
            {
                string act = "  Memory Protect is On\n\n  --> Patch upload can not proceed";
                _FU_Window.FU_SetActionText(act);
                act = " \n  To turn Memory Protect OFF, press the \"GLOBAL\" button on the\n  MiniNova hardware, and turn the knob to set \"Protect to \"Off\".";
                _FU_Window.FU_SetReportText(act);
                _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Red);
            }
            // The status is requested on every tick while protected so that turning protection off
            // on the hardware raises a status event, which FU_CheckNotifications picks up.
            _InteropDevice.RequestDeviceStatus();

            return FuState.Unlock;
        }

        private FuState FU_DoLoad()
        {
            if (!_FU_DeviceConnected)
            {
                return FuState.DevAwol;
            }
            if (_FU_DeviceProtected)
            {
                return FuState.DevProt;
            }

            // Display setup runs only on the first tick of Load; later ticks just send the next
            // patch.
            if (_FU_PreviousState != _FU_State)
            {
                string act = " Uploading patches to MiniNova...\n\n      DO NOT DISCONNECT";
                _FU_Window.FU_SetActionText(act);
                _FU_Window.FU_EnableProgressBar(true);
                _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Amber);

                // Update the text report showing information
                string dbg = " Info:";
                if (_FU_LOOP_TEST)
                {
                    // Calc memory usage and print
                    // memory usage
                    Process p = Process.GetCurrentProcess();
                    Int64 current_mem = p.PrivateMemorySize64;
                    // Delta is the change in private memory since the previous pass, and HWM is
                    // the peak recorded before this pass.
                    Int64 delta = current_mem - _FU_PreviousMemoryUsage;

                    dbg += string.Format("   \n\n  pass/test = {0,04}/{1,05}.\n   Memory usage = {2} [Delta={3} HWM={4}]",
                        _FU_PassCount, _FU_LoopCount, current_mem, delta, _FU_MaxMemoryUsage);

                    if (current_mem > _FU_MaxMemoryUsage)
                    {
                        _FU_MaxMemoryUsage = current_mem;
                    }
                    _FU_PreviousMemoryUsage = current_mem;
                }
                _FU_Window.FU_SetReportText(dbg);
                _FU_LoopCount++;
            }

            // Display the destination bank/prog
            string destdesc = string.Format(" --> {0}-{1}", "ABCD"[_FU_CurrentLoadBank], _FU_NextLoadProg);
            // Shows the bank letter and program number of the upload cursor; one patch is sent per
            // tick.
            _FU_Window.FU_SetLoadText(destdesc);

            // Send another prog
            if (FU_SendNextPatch())
            {
                // Load repeats until FU_SendNextPatch reports that every slot has been sent, then
                // moves to Verify.
                return FuState.Load;
            }
            else
            {
                _FU_Window.FU_SetLoadText("");
                return FuState.Verify;
            }
        }

        private FuState FU_DoVerify()
        {
            if (!_FU_DeviceConnected)
            {
                return FuState.DevAwol;
            }

            if (_FU_PreviousState != FuState.Verify)
            {
                _FU_Window.FU_SetActionText("  Verifying....");
                // The timeout clock starts on entry to Verify and is restarted by each checksum
                // that arrives.
                _FU_VerifyTimeoutStartTime = DateTime.Now;
            }

            // Verify the checksums of received results
            if (!FU_VerifyChecksum())
            {
                // All done verifying
                if (FU_VerifySucceeded())
                {
                    return FuState.DoneGood;
                }
                else
                {
                    return FuState.DoneFail;
                }
            }
            else
            {
                // Time out possibility, only at this state for now
                DateTime now = DateTime.Now;
                // While checksums are still expected, the time since the last checksum, or since
                // entering Verify, is compared with Glob's sync timeout.
                TimeSpan elapsed = new TimeSpan(now.Ticks - _FU_VerifyTimeoutStartTime.Ticks);

                if (elapsed.Seconds > Glob.Get().SyncTimeoutSeconds)
                {
                    return FuState.Timeout;
                }

                // No change in state (still verifying)
                return FuState.Verify;
            }

        }

        private FuState FU_DoneGood() // Or a check state
        {
            if (_FU_PreviousState != _FU_State)
            {
                // The success report is written once on entry; later ticks pass straight on to
                // WaitNext.
                _FU_Window.FU_ClearStatus();
                string act = "  Patch upload successful\n\n";
                act += "   Connect another device to repeat the procedure\n";
                _FU_Window.FU_SetActionText(act);
                string rep = "Test report\n-----------\n\n";
                rep += "  Checksums expected: ";
                rep += _FU_PatchSentCount.ToString();
                rep += "\n  Checksums received: ";
                rep += _FU_ChecksumsReceivedCount.ToString();
                rep += "\n  Errors: ";
                rep += _FU_ChecksumErrorCount.ToString();
                rep += "\n\n";
                _FU_Window.FU_SetReportText(rep);
                _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Green);

                // Counts successful passes for the loop-test report.
                _FU_PassCount++;
            }
            // If connected, reset for another maybe
            return FuState.WaitNext;
        }

        private FuState FU_DoneFail()
        {
            if (_FU_PreviousState != _FU_State)
            {
                _FU_Window.FU_ClearStatus();
                string act = "  Upload Verify Failed\n\n";
                act += "  Connect another MiniNova to repeat the procedure\n\n";
                _FU_Window.FU_SetActionText(act);

                string fail = " Error report:\n------------------\n";
                fail += FU_GetFailMessage("Verify Failed");
                _FU_Window.FU_SetReportText(fail);
                _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Red);
            }
            // Failure and timeout both end in WaitNext, so the operator must disconnect the device
            // before the next run starts.
            return FuState.WaitNext;
        }

        private FuState FU_DoDevAwol()
        {
            // Device loss and protection loss during a run restart the sequence at Start, which
            // resets the counters for a fresh upload.
            _FU_Window.FU_ClearStatus();
            _FU_Window.FU_SetActionText("  Operation interrupted\n  (device disconnect)");
            _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Red);
            return FuState.Start;
        }

        private FuState FU_DoDevProt()
        {
            _FU_Window.FU_ClearStatus();
            _FU_Window.FU_SetActionText("  Operation interrupted\n  (protection -> ON)");
            _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Red);
            return FuState.Start;
        }

        private FuState FU_DoNoState()
        {
            // NoState is only the initial previous-state value; if it is ever run, it falls back
            // to Start.
            return FuState.Start;
        }

        private FuState FU_DoTimeout()
        {
            if (_FU_PreviousState != _FU_State)
            {
                _FU_Window.FU_ClearStatus();
                string act = "  Verify operation timed out\n\n";
                act += "  Connect another MiniNova to repeat the procedure\n\n";
                _FU_Window.FU_SetActionText(act);

                string fail = " Failure report:\n";
                fail += FU_GetFailMessage("Timeout");
                _FU_Window.FU_SetReportText(fail);
                _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Red);
            }
            return FuState.WaitNext;
        }

        private FuState FU_DoWaitNext()
        {
            // In normal use the machine waits while the finished device stays connected;
            // unplugging it returns to Start, and the next device connected begins a new upload.
            if (_FU_LOOP_TEST == false)
            {
                if (_FU_DeviceConnected)
                {
                    return FuState.WaitNext;
                }
                return FuState.Start;
            }
            else
            {
                if (_FU_PreviousState != FuState.WaitNext)
                {
                    // In loop test the first WaitNext tick records the entry time, and Start
                    // follows once more than 5 seconds have passed.
                    _FU_WaitEntryTime = DateTime.Now;
                }
                else
				{
					DateTime now = DateTime.Now;
                    TimeSpan elapsed = new TimeSpan(now.Ticks - _FU_WaitEntryTime.Ticks);
                    if (elapsed.Seconds > 5)
                    {
                        return FuState.Start;
                    }
                }
                return FuState.WaitNext;
            }
        }

        // State machine operates on a periodic timer
        public void FU_CheckEvents()
        {
            // Connection and protection events are applied first so that this tick's handler sees
            // the current device state.
            FU_CheckNotifications();

            // Exactly one state handler runs per tick, and its return value becomes the state for
            // the next tick.
            FuState loop_state = _FU_State;
            switch (_FU_State)
            {
                case FuState.Initialising:
                    _FU_State = FU_DoInitialise();
                    break;
                case FuState.Start:
                    _FU_State = FU_DoStart();
                    break;
                case FuState.Connect:
                    _FU_State = FU_DoConnect();
                    break;
                case FuState.Unlock:
                    _FU_State = FU_DoUnlock();
                    break;
                case FuState.Load:
                    _FU_State = FU_DoLoad();
                    break;
                case FuState.Verify:
                    _FU_State = FU_DoVerify();
                    break;
                case FuState.DoneGood:
                    _FU_State = FU_DoneGood();
                    break;
                case FuState.DoneFail:
                    _FU_State = FU_DoneFail();
                    break;
                case FuState.NoState:
                    _FU_State = FU_DoNoState();
                    break;
                case FuState.DevAwol:
                    _FU_State = FU_DoDevAwol();
                    break;
                case FuState.DevProt:
                    _FU_State = FU_DoDevProt();
                    break;
                case FuState.Timeout:
                    _FU_State = FU_DoTimeout();
                    break;
                case FuState.WaitNext:
                    _FU_State = FU_DoWaitNext();
                    break;
            }

            // Saving the state that ran this tick lets each handler tell a first entry (previous
            // differs) from a repeat tick, which is how they run their one-time setup.
            _FU_PreviousState = loop_state;

            // Reaching Quit ends the application.
            if (_FU_State == FuState.Quit)
            {
                Shutdown();
            }
        }

        private bool FU_SendNextPatch()
        {
            bool more = true;

            int bank = 0;
            int prog = 0;
            // Example with 2 banks of 3 slots: successive calls send (0,0), (0,1), (0,2), then
            // wrap to (1,0) with the next program set to 1, then (1,1), (1,2), and the next call
            // returns false.
            if (_FU_NextLoadProg < Glob.Get().NumProgsPerBank)
            {
                prog = _FU_NextLoadProg++;
                bank = _FU_CurrentLoadBank;
            }
            else if (_FU_CurrentLoadBank < Glob.Get().NumBanksPerDevice - 1)
            {
                // On wrap, slot 0 of the next bank is sent in the same call, so the next program
                // to send becomes 1.
                prog = 0;
                _FU_NextLoadProg = 1;
                bank = ++_FU_CurrentLoadBank;
            }
            else
            {
                more = false;
            }

            // By now we should have incremented the current loader bank/prog and we can index into it
            if (more)
            {
                // Sends the device-bank copy prepared by FU_CopyFactoryToDevice, whose sysex
                // already carries its bank and program numbers.
                Patch p = _LibDataset.DeviceBankNodes[bank].Patches[prog];
                _FU_Bits[bank, prog] = CheckBits.SENT;
                _InteropDevice.SendSysexToDevice(p.RawPatch);
                _FU_PatchSentCount++;
            }

            return more;
        }

        private bool FU_VerifyChecksum()  // might as well give this return value some semtex
        {
            bool continueVerifying = true;

            // Drains every queued checksum on each tick; continueVerifying stays true until as
            // many checksums have arrived as patches were sent.
            while (_ChecksumsFromDevice.Count > 0)
            {
                _DriverInterlock.WaitOne();
                ChecksumStruct sum = _ChecksumsFromDevice.Dequeue();
                _DriverInterlock.ReleaseMutex();
                _FU_ChecksumsReceivedCount++;
                // Each arrival restarts the verify timeout.
                _FU_VerifyTimeoutStartTime = DateTime.Now;

                // Checksums report banks 1-based, while the local arrays and CalcChecksum use
                // 0-based banks.
                int bank = sum.Bank - 1;
                int prog = sum.Prog;

                {
                    // The expected value is computed from the local device-bank copy; a match adds
                    // OK to the slot, a mismatch adds FAIL and counts an error.
                    if (_LibDataset.CalcChecksum(bank, prog, false, _InteropDevice) != sum.Sum)
                    {
                        _FU_ChecksumErrorCount++;
                        _FU_Bits[bank, prog] |= CheckBits.FAIL;
                    }
                    else
                    {
                        _FU_Bits[bank, prog] |= CheckBits.OK;
                    }

                    if (sum.Prog > _FU_BankChecks[sum.Bank - 1])
                    {
                        _FU_BankChecks[sum.Bank - 1] = sum.Prog;
                    }

                    // Comparing totals does not check which slots replied; FU_VerifySucceeded
                    // checks each slot separately.
                    if (_FU_ChecksumsReceivedCount >= _FU_PatchSentCount)
                    {
                        continueVerifying = false;
                    }
                }
            }

            return continueVerifying;
        }

        private bool FU_VerifySucceeded()
        {
            // Success needs no checksum errors, equal sent and received counts, every bank
            // reporting its last slot, and every slot holding exactly SENT|OK.
            bool status = true;

            if (_FU_ChecksumErrorCount != 0)
            {
                status = false;
            }
            if (_FU_PatchSentCount != _FU_ChecksumsReceivedCount)
            {
                status = false;
            }
            // Check the "heat map"
            for (int i = 0; i < Glob.Get().NumBanksPerDevice; i++)
            {
                // The highest program seen must be the last slot index; for 128 slots per bank
                // that is 127.
                if (_FU_BankChecks[i] != (Glob.Get().NumProgsPerBank - 1))
                {
                    status = false;
                }
                for (int j = 0; j < Glob.Get().NumProgsPerBank; j++)
                {
                    // A slot that received both a good and a bad checksum holds SENT|OK|FAIL and
                    // also fails here.
                    if (_FU_Bits[i, j] != (CheckBits.OK | CheckBits.SENT))
                    {
                        status = false;
                    }
                }
            }
            return status;
        }

        private string FU_GetFailMessage(string reason)
        {
            StringBuilder sb = new StringBuilder();

            // The report gives the totals, then one line for each slot that is not SENT|OK, naming
            // it by bank letter and zero-padded program number.
            sb.Append(string.Format("Patch Upload Failed [{0}]\n------------------------\n\n", reason));

            sb.Append(string.Format("        Patches sent: {0}\n", _FU_PatchSentCount));
            sb.Append(string.Format("  Checksums received: {0}\n", _FU_ChecksumsReceivedCount));
            sb.Append(string.Format("     Checksum errors: {0}\n\n", _FU_ChecksumErrorCount));

            sb.Append(" Specific errors\n ------------------\n");
            for (int i = 0; i < Glob.Get().NumBanksPerDevice; i++)
            {
                for (int j = 0; j < Glob.Get().NumProgsPerBank; j++)
                {
                    CheckBits cs = _FU_Bits[i, j];
                    // Only SENT|FAIL (mismatch) and SENT alone (no reply) get a reason appended.
                    if (cs != (CheckBits.OK | CheckBits.SENT))
                    {
                        string msg = string.Format("   patch {0}-{1,03}: ", "ABCD"[i], j);
                        if (cs == (CheckBits.FAIL | CheckBits.SENT))
                        {
                            msg += " checksum mismatch\n";
                        }
                        if (cs == CheckBits.SENT)
                        {
                            msg += " checksum not received\n";
                        }
                        sb.Append(msg);
                    }
                }
            }
            return sb.ToString();
        }

        private int FU_CopyFactoryToDevice()
        {

            // Need the factory data
            List<AssetNode> factory_banks = new List<AssetNode>();

            int copy_count = 0;

            // Takes the child banks of the first FactoryNode found, padding each with init patches
            // and truncating it so every bank has exactly the device slot count.
            foreach ( AssetNode node in _LibDataset.AssetTree )
            {
                if ( node is FactoryNode )
                {
                    AssetNode fac_bank = node.FirstChild;
                    while ( fac_bank != null )
                    {
                        _LibDataset.PadBankWithNullPatches ( fac_bank );
                        _LibDataset.TruncateToMaxBankSize ( fac_bank );
                        factory_banks.Add(fac_bank);
                        fac_bank = fac_bank.Sibling;
                        copy_count++;
                    }
                    break;
                }
            }
            foreach ( AssetNode node in _LibDataset.AssetTree )
            {
                if ( node is DeviceNode )
                {
                    // Collects the DeviceNode entries yielded by the tree enumeration as the
                    // upload destinations, in tree order.
                    _LibDataset.DeviceBankNodes.Add ( node as DeviceNode );
                }
            }

            // The upload indexes both lists by bank, so any mismatch with the device bank count
            // aborts setup with an exception.
            if ( _LibDataset.DeviceBankNodes.Count != Glob.Get().NumBanksPerDevice ||
                factory_banks.Count != Glob.Get().NumBanksPerDevice ) 
            {
                throw new Exception("internal data setup error");
            }

            for ( int i = 0; i < Glob.Get().NumBanksPerDevice; i++ )
            {
                // Not required, but may as well do what the title says
                _LibDataset.DeviceBankNodes[i].Patches.Clear();

				int rewrite_prognumber = 0;
				foreach ( Patch p in factory_banks[i].Patches )
                {
					// Achieve in memory conversion for connection to device
					p.SetActualBanknoAndPrognoInSysex ( i + 1, rewrite_prognumber );
					// Each factory patch object is added to the device bank after its sysex is
					// rewritten for bank i+1 (1-based) and its slot number, so the same Patch
					// instance now carries device addressing.
					++rewrite_prognumber;
                    _LibDataset.DeviceBankNodes[i].Patches.Add(p);
                }

                copy_count++;
            }

            return copy_count;
        }

		private void FU_PatchCompare ( Patch p1, Patch p2 )
		{
			int l1 = p1.RawPatch.Length;
			int l2 = p2.RawPatch.Length;

			// Should be unnecessary
			if ( l1 != l2 )
				l1 = Math.Min ( l1, l2 );

			for ( int i = 0; i < l1; i++ )
			{
				byte b0 = p1.RawPatch[i];
				byte b1 = p2.RawPatch[i];
				if ( b0 != b1 )
				{
					System.Diagnostics.Debug.WriteLine ( "Patch mismatch at {0}, 0x{1:X2} 0x{2:X2}", i, b0, b1 );
				}
			}
		}


#endregion Patch Upload




		#region General Utilities

		private string GetInitPatchPath ()
		{
			// Resource files are found next to the executing assembly, in the resource folder Glob
			// names.
			string path = Assembly.GetExecutingAssembly ().Location;
			path = System.IO.Path.GetDirectoryName ( path );
			return path + '\\' + Glob.Get().ResourceDirName + "\\" +
				Glob.Get().InitPatchSyxFileName;
		}


		private string GetAppStaticsPath ()
		{
			string path = Assembly.GetExecutingAssembly ().Location;
			path = System.IO.Path.GetDirectoryName ( path );
			path = path + '\\' + Glob.Get().ResourceDirName + "\\" + Glob.Get().XmlStaticsFilename;
			return path;
		}

		private string GetAppDataPath ()
		{
			try
			{
				// Creates the asset folder if needed, and on first run seeds the asset file by
				// copying the default file shipped in the resource folder.
				string path = Glob.Get().XmlAssetDirPath;

				if ( !Directory.Exists ( Glob.Get().XmlAssetDirPath ) )
				{
					if ( Directory.CreateDirectory ( path ).Exists == false )
					{
						MessageBox.Show ( "NovaLib: Failed to create App data folder" );
						return null;
					}
				}

				if ( !File.Exists ( Glob.Get().XmlAssetFullPath ) )
				{
					string source = Assembly.GetExecutingAssembly ().Location;
					source = System.IO.Path.GetDirectoryName ( source );
					source = source + '\\' + Glob.Get().ResourceDirName + "\\" + Glob.Get().XmlAssetFilename;
					File.Copy ( source, Glob.Get().XmlAssetFullPath );
				}
			}
			catch ( Exception e )
			{
				MessageBox.Show ( "Failed to open asset file \n" + e.Message, "MiniNova Librarian error" );
				// On failure the user is told and null is returned instead of the asset file path.
				return null;
			}

			return Glob.Get().XmlAssetFullPath;
		}

		private void SetProtectedIconsState ( bool FlashIsProtected )
		{
			// Each device bank's tree icon is switched to its locked or normal variant to show
			// whether flash is write-protected.
			if ( _InteropDevice.IsConnectedToHardware () )  // this should be a redundant criteria
			{
				foreach ( AssetNode node in _LibDataset.DeviceBankNodes )
				{
					IconTreeViewItem ic = _LibDataset.FindTreeViewItemByTag ( node.Id );
					Glob.FolderIcons icon_id = FlashIsProtected ? node.GetLockedIconType () : node.GetIconType ();
					if ( ic != null )
						ic.Icon = Glob.Get().GetFolderIcon ( icon_id );
				}
			}
		}

		public void SetDeviceRootEnable ()
		{
			AssetNode dev_root = _LibDataset.DeviceRoot;
			if ( dev_root != null )
			{
				IconTreeViewItem ic = _LibDataset.FindTreeViewItemByTag ( dev_root.Id );
				if ( ic != null  )
				{
					// When disconnected, the device branch is collapsed and disabled so its items
					// cannot be dragged.
					if ( _InteropDevice.IsConnectedToHardware () )
						ic.IsEnabled = true;
					else
					{
						ic.IsExpanded = false;
						ic.IsEnabled = false;  // so we can't drag these items
					}
				}
			}
		}


		public void SyncWithDeviceBanks ()
		{
			// Runs the checksum comparison against the device as a command; mismatching patches
			// are then requested and applied as they arrive.
			_CommandStack.ExecuteCommand ( new ComSynchronise () );
		}

		#endregion

		//
		//  Windows Form Event methods
		//
		#region Callbacks for WinForm events
		protected override void OnStartup ( StartupEventArgs sae )
		{
			// Only the exact strings "/PatchUploader" and "/SoftDebug" are recognised; any other
			// argument is ignored.
			bool soft_debug = false;

			// Crude flag detection
			foreach ( string arg in sae.Args )
			{
				// Add more cases for deeper test harness capability
				if ( arg == "/PatchUploader" )
				{
					// The uploader path returns before any librarian window setup is done.
					FU_StartupSequence ( sae );
					return;  // no GUI, no asset tree, or related items
				}
				else if ( arg == "/SoftDebug" )
					soft_debug = true;
			}

			Window1 win1 = MainWindow as Window1;

			win1.SetDebugMenuVisibility ( soft_debug );
			win1.Visibility = System.Windows.Visibility.Visible;
			win1.Show ();

			// Windows navigation
			win1.SetDeviceConnectionStatus ( DevConStat.Connecting );
			ListView lv = win1.FindName ( "LibraryListView" ) as ListView;

			// Create an empty list data source (maintain state independent of
			// tree selection)
			AssetList list = new AssetList ();
			// The list view is bound to one AssetList for the whole session; changing tree
			// selection changes its contents, not the binding.
			lv.DataContext = list;

			// Create an empty asset dataset
			_LibDataset = new AssetCollection ();
			_LibDataset.Assets = list;
			_LibDataset.VisualList = lv;
			_LibDataset.VisualTree = win1.FindName ( "LibraryTreeView" ) as TreeView;
			_LibDataset.CurrentAssetNode = null;
			_LibDataset.AssetTree = null;
			_LibDataset.MainWindow = win1;
			_LibDataset.ContextType = Glob.Get().XmlDeviceAssetAttribute;
			// Marks the device tree node context for the XML asset attribute Glob names.
			_LibDataset.ContextVal = "no";     // context for device tree node

			// Read data
			try
			{
				string da_path = GetAppDataPath ();
				string static_path = GetAppStaticsPath ();
				// A failure creating the data manager shuts down with saving suppressed, as the
				// data may not have loaded.
				_SLDM = new SLDataManager ( static_path, da_path );
			}
			// Hopefully we won't need this now
			catch ( QuitException )
			{
				_ForcedShutdown = true;
				Application.Current.Shutdown ();
				return;
			}
			catch ( Exception e )
			{
				MessageBox.Show ( e.Message, "MiniNova Librarian ",
					MessageBoxButton.OK );
				_ForcedShutdown = true;
				Application.Current.Shutdown ();
				return;
			}

			// Score one for reading prefs first...
			_SLDM.LoadPreferences ();

			// Static data before asset list
			_SLDM.LoadStaticData ( CGenre.Get.LCIS, CCategory.Get.LCIS );
			CNullPatch.LoadFromFile ( GetInitPatchPath () );

			// The tree must exist before the tree view is populated and the first node selected.
			_LibDataset.AssetTree = _SLDM.CreateAssetTree ();

			_LibDataset.PopulateTreeView ();
			_LibDataset.FirstSelection ();

			_InteropDevice = CInteropAccessor.Get ();
            
            //reset the Synch data on a fresh device connection
            SynchronisationData.Reset(false);

            // Unlike the uploader, the librarian also hooks program change, bank change, driver
            // error and window-message relay callbacks.
            if ( _InteropDevice != null )
			{
				// This test harness should work with or without device connection
				IntPtr func_ptr;
				_DevNotifyHook = new DeviceNotifyDelegate ( DeviceNotificationReceived );
				func_ptr = Marshal.GetFunctionPointerForDelegate ( _DevNotifyHook );
				_InteropDevice.RegisterDeviceNotificationCallback ( func_ptr );

                _DevStatusHook = new DeviceStatusDelegate(DeviceStatusReceived);
                func_ptr = Marshal.GetFunctionPointerForDelegate(_DevStatusHook);
                _InteropDevice.RegisterStatusChangedCallback(func_ptr);
                
				_DevAssetReceivedHook = new DeviceAssetReceivedDelegate ( DeviceAssetReceived );
				_DevChecksumReceivedHook = new DeviceChecksumReceivedDelegate ( DeviceChecksumReceived );
                _DevProgChangedHook = new DeviceProgChangedDelegate(DeviceProgChanged);
                _DevBankChangedHook = new DeviceBankChangedDelegate(DeviceBankChanged);
                _DevInternalErrorHook = new InteropInternalErrorDelegate(InteropError);

                // These callback functions must be registered
                func_ptr = Marshal.GetFunctionPointerForDelegate ( _DevAssetReceivedHook );
				_InteropDevice.RegisterAssetReceivedCallback ( func_ptr );

				func_ptr = Marshal.GetFunctionPointerForDelegate ( _DevChecksumReceivedHook );
				_InteropDevice.RegisterChecksumReceivedCallback ( func_ptr );

                func_ptr = Marshal.GetFunctionPointerForDelegate(_DevProgChangedHook);
                _InteropDevice.RegisterProgChangedCallback(func_ptr);

                func_ptr = Marshal.GetFunctionPointerForDelegate(_DevBankChangedHook);
                _InteropDevice.RegisterBankChangedCallback(func_ptr);

                func_ptr = Marshal.GetFunctionPointerForDelegate(_DevInternalErrorHook);
                _InteropDevice.RegisterInternalErrorCallback(func_ptr);

                RegisterMessageRelayHook();
			}

			// Timer setup
			win1.StartEventTimer ();
			SetDeviceRootEnable ();

			win1.SetUpDownButtonEnable ( false );

			// Sync with current device state
			if ( _InteropDevice.IsConnectedToHardware () )
			{
                // A device already connected at startup raises no arrival event, so the connect
                // handling is done here directly.
                SetProtectedIconsState(_InteropDevice.DeviceIsProtected());
                win1.SetDeviceConnectionStatus(DevConStat.Connected);
				// Go through the motions
				SyncWithDeviceBanks ();
				win1.SetGrabButtonEnable ( true );
				win1.EnableBlankButton ( true );
				_InteropDevice.RequestCurrentPatchSelection ();
				// Recording the connection now stops the first arrival event that finds the same
				// state from running the connect handling again.
				DeviceAlreadyConnected = true;
			}
			else
			{
				win1.SetDeviceConnectionStatus ( DevConStat.Disconnected );
				win1.SetGrabButtonEnable ( false );
				win1.EnableBlankButton ( false );
			}

			// Autosave
			if ( Glob.Get().AutosaveEnabled )
			{
				// Autosave runs only when the preference enables it.
				win1.StartAutosaveTimer ();
			}
			win1.SetInitialMenuState ();
		}

		public void ShuttingDown()
		{
			// Saves to the preferences' asset path only when exit saving is enabled and no forced
			// shutdown occurred; errors are shown, not rethrown.
			if ( Glob.Get().WriteFileOnExit && !_ForcedShutdown )
			{
				// Ignore given path and stick with preferences one just for now
				try
				{
					string path = Glob.Get().XmlAssetFullPath;
					_SLDM.SaveAssetTreeToXml ( ref _LibDataset, path );
				}
				catch ( Exception e )
				{
					MessageBox.Show ( "Problem writing asset file at shutdown\n" + e.Message +"\n" );
				}
			}
		}

        #endregion

        #region Callbacks from Interop

        private int CheckPatchSelectorEvents()
        {
            bool changed = false;

            // Handles at most one bank change and one program change per call; further queued
            // values wait for later calls.
            if (_BankChangedQueue.Count > 0)
            {
                _DriverInterlock.WaitOne();
                int bank = _BankChangedQueue.Dequeue();
                _DriverInterlock.ReleaseMutex();
                // Bank values are 1-based, so 0 and anything above the device bank count are
                // ignored.
                if (bank > 0 && bank <= Glob.Get().NumBanksPerDevice)
                {
                    _LibDataset._CurrentDevBank = bank;
                    changed = true;
                }
            }

            if (_ProgChangedQueue.Count > 0)
            {
                _DriverInterlock.WaitOne();
                int prog = _ProgChangedQueue.Dequeue();
                _DriverInterlock.ReleaseMutex();
                if (prog >= 0 && prog < Glob.Get().NumProgsPerBank)
                {
                    _LibDataset._CurrentDevProg = prog;
                    changed = true;
                }
            }

            if (changed)
            {
                Window1 win = MainWindow as Window1;
                win.UpdatePatchSelection(_LibDataset._CurrentDevBank, _LibDataset._CurrentDevProg);
                // FindDevicePatch takes a 0-based bank, hence the -1.
                Patch p = _LibDataset.FindDevicePatch(_LibDataset._CurrentDevBank - 1, _LibDataset._CurrentDevProg);
                SetAsActivePatch(p);
                win.UpdateUpDownGrabButtonState();
            }

            // Returns 1 when the selection changed, 0 otherwise.
            return changed ? 1 : 0;
        }

        private int CheckChecksumArrivals()
        {
            int mismatch = 0;
            // The count is read once, so checksums queued while this loop runs wait for the next
            // call.
            int count = _ChecksumsFromDevice.Count;

            while (count-- > 0)
            {
                _DriverInterlock.WaitOne();
                ChecksumStruct sum = _ChecksumsFromDevice.Dequeue();
                _DriverInterlock.ReleaseMutex();

                // Block checksums cover a whole bank and are only logged; per-patch checksums
                // drive the sync.
                if (sum.Block)
                {
                    System.Console.WriteLine(" received bank {0} checksum: 0x{1,8:X8}", sum.Bank, sum.Sum);
                }
                else
                {
                    SynchronisationData.UpdateMaxima(sum.Bank - 1, sum.Prog);
                    (MainWindow as Window1).SetDevConBusy();
                    if (_LibDataset.CalcChecksum(sum.Bank - 1, sum.Prog, sum.Block, _InteropDevice) != sum.Sum)
                    {
                        // Out of step with the device, so fetch its copy
                        SynchronisationData.AnotherPatchRequested();
                        // A mismatch requests that single patch; the reply arrives as a prog dump
                        // that CheckSysexArrivals applies to the device bank.
                        _InteropDevice.RequestSpecificPatch(sum.Bank, sum.Prog);
                        mismatch = 1;
                    }
                }
            }

            return mismatch;
        }

        public int CheckSysexArrivals()
        {
            int received = 0;

            // One sysex packet is handled per call.
            if (_SysExPktsFromDevice.Count > 0)
            {
                _DriverInterlock.WaitOne();
                byte[] sysex = _SysExPktsFromDevice.Dequeue();
                _DriverInterlock.ReleaseMutex();

                CSysExHelper seh = new CSysExHelper(ref sysex, ref _InteropDevice);
                if (seh.IsPatchData)
                {
                    _InteropDevice.ExtractNameFromAsset(sysex);
                    // A current-patch packet opens the grab dialog; a prog dump is a sync reply
                    // and updates the matching device-bank slot.
                    if (seh.IsCurrentPatch)
                    {
                        MaybeUseCurrentPatch(sysex);
                    }
                    else if (seh.IsProgDump)
                    {
                        received = 1;
                        SynchronisationData.AnotherPatchReceived();
                        if (SynchronisationData.SyncInProgress)
                        {
                            (MainWindow as Window1).SetDevConBusy();
                        }
                        MaybeUseProgDump(seh);
                    }
                }
            }

            return received;
        }

        public void CheckDriverEvents()
        {
            // Errors are shown before connection changes, and connection changes are handled
            // before patch data is applied.
            CheckInteropErrors ();
            CheckDeviceNotifications();
			CheckSysexArrivals();
            CheckChecksumArrivals();
            CheckPatchSelectorEvents();
        }

        public void RunAutosave()
        {
            // The path is built from the asset folder and file name in Glob.
            string path = Glob.Get().XmlAssetDirPath + "\\" + Glob.Get().XmlAssetFilename;
            _SLDM.MakeAutosaveFile(ref _LibDataset, path);
        }

        public void RequestCurrentPatchFromDevice()
        {
            if(_InteropDevice != null)
            {
                Window1 win = this.MainWindow as Window1;
                win.SetDevConBusy();
                // The busy indicator is set before requesting the patch the device is currently
                // playing.
                _InteropDevice.RequestForegroundPatch();
            }
        }

        public void LocateAndSelectPatch(Patch p)
        {
            if (p != null)
            {
                // Selects the patch's parent node in the tree before selecting the patch, as the
                // list shows only the open node's patches.
                AssetNode tgt_bank = FindAssetByTag(p.ParentId);
                if(tgt_bank != null)
                {
                    _LibDataset.TreeSelectionChanged(tgt_bank);
                    _LibDataset.SetSelectedPatch(p);
                }
            }
        }
        
        public void ListenToPatch(ref Patch p)
        {
            // Forcing RAM means the patch is always sent as sysex, even from a device bank.
            SendPatchToRam(ref p, true);
        }

        private void ExportSynthBanksToSysexFile(SynthNode synth, string filename)
        {
            FileStream fstm = null;
            try
            {
                fstm = System.IO.File.Create(filename);
                if (fstm != null)
                {
                    // Walks the synth's device banks in sibling order, numbering them 1 to the
                    // bank count; each bank's programs are numbered from 0.
                    DeviceNode current = (DeviceNode)synth.FirstChild;
                    for (int b = 1; b <= Glob.Get().NumBanksPerDevice; b++)
                    {
                        int p = 0;
                        foreach (Patch itm in current.Patches)
                        {
                            // Each patch is copied before stamping so the library's own sysex
                            // keeps its addressing.
                            byte[] once = new byte[itm.RawPatch.Length];
                            itm.RawPatch.CopyTo(once, 0);

                            CSysExHelper ceh = new CSysExHelper(ref once, ref _InteropDevice);
                            ceh.Name = itm.Name;
                            ceh.BankNo = b;
                            ceh.ProgNo = p++;
                            ceh.SetDest(CSysExHelper.SysexDest.Flash);
                            ceh.Category = itm.CatIx;
                            ceh.Genre = itm.GenIx;
                            ceh.SetControlDataInSysex();

                            fstm.Write(once, 0, once.Length);
                        }

                        current = (DeviceNode)current.Sibling;
                    }

                    fstm.Close();
                }
                else
                {
                    MessageBox.Show("Failed to create sysex file", "MiniNova file creation error", MessageBoxButton.OK, MessageBoxImage.Stop);
                }
            }
            catch (Exception err)
            {
                if (fstm != null)
                    fstm.Close();
                MessageBox.Show(err.Message, "MiniNova file write error", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        private void WritePatchesToSysexFile(List<Patch> plist, string filename, int bankno, int prog_ix)
        {
            if (plist != null && plist.Count > 0)
            {
                FileStream fstm = null;
                try
                {
                    fstm = System.IO.File.Create(filename);
                    if (fstm != null)
                    {
                        // Assume all transmission lengths are the same
                        byte[] tmpbuf = new Byte[plist[0].RawPatch.Length];

                        // One buffer sized from the first patch is reused for every patch in the
                        // list.
                        foreach (Patch p in plist)
                        {
                            p.RawPatch.CopyTo(tmpbuf, 0);   // clone the patch buffer
                            CSysExHelper hlp = new CSysExHelper(ref tmpbuf, ref _InteropDevice);
                            hlp.Name = p.Name;
                            hlp.BankNo = bankno;
                            hlp.ProgNo = prog_ix++;
                            // A single patch is addressed to RAM; a multi-patch file is marked
                            // with the Free destination.
                            if (plist.Count == 1)
                            {
                                hlp.SetDest(CSysExHelper.SysexDest.Ram);
                            }
                            else
                            {
                                hlp.SetDest(CSysExHelper.SysexDest.Free);
                            }
                            hlp.Category = p.CatIx;
                            hlp.Genre = p.GenIx;
                            hlp.SetControlDataInSysex();
                            fstm.Write(tmpbuf, 0, tmpbuf.Length);
                        }
                        fstm.Close();

                    }
                    else
                    {
                        MessageBox.Show("Failed to create sysex file",
                            "MiniNova file creation error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                }
                catch (Exception e)
                {
                    if (fstm != null)
                        fstm.Close();
                    MessageBox.Show(e.Message, "MiniNova file write error",
                        MessageBoxButton.OK, MessageBoxImage.Stop);
                }
            }
        }

        public string GenerateSysexFileNameFromSelection()
        {
            string file_name = "";
            List<Patch> plist = _LibDataset.GetSelectedPatchList();
            if (plist != null && plist.Count > 0)
            {
                AssetNode node = _LibDataset.CurrentAssetNode;
                // Names the file after the current node plus the patch name, or "PatchSelection"
                // when more than one patch is selected.
                int sel = plist.Count;

                file_name = node.Name + "_";
                if (sel == 1)
                {
                    file_name += plist[0].Name;
                }
                else
                {
                    file_name += "PatchSelection";
                }
                // Trailing spaces are removed before the extension, so node "Leads" with patch
                // "Bass 1  " gives "Leads_Bass 1.syx".
                while (file_name.EndsWith(" "))
                {
                    file_name = file_name.Remove(file_name.Length - 1, 1);
                }
                file_name += ".syx";
                // This list also replaces "|", which the tree-based name does not.
                file_name = ReplaceBothersInString ( file_name, "|\n\t\r()<>/\\\":'", "%" );
            }
            return file_name;
        }

        public void ExportSelectedPatchesToSysexFile()
        {
            List<Patch> selected = _LibDataset.GetSelectedPatchList();
            if (selected != null && selected.Count > 0)
            {
                AssetNode current_node = _LibDataset.CurrentAssetNode;
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.FileName = GenerateSysexFileNameFromSelection();
                dlg.DefaultExt = ".syx";
                dlg.Filter = "MIDI SysEx files (.syx)|*.syx";

                if (dlg.ShowDialog() == true)
                {
                    // Selections are exported with bank 0 and programs numbered from 0.
                    WritePatchesToSysexFile(selected, dlg.FileName, 0, 0);
                }
            }
        }

        public byte[] GetSysExRawDataFromPatchList(List<Patch> plist)
        {
            MemoryStream fstm = new MemoryStream();
            int prog_ix = 0;
            foreach (Patch p in plist)
            {
                byte[] tmpbuf = new Byte[p.RawPatch.Length];
                p.RawPatch.CopyTo(tmpbuf, 0);   // clone the patch buffer
                CSysExHelper hlp = new CSysExHelper(ref tmpbuf, ref _InteropDevice);
                hlp.Name = p.Name;
                hlp.Genre = p.GenIx;
                hlp.Category = p.CatIx;
                // Each patch is stamped with bank 0, program 0 and the RAM destination.
                hlp.BankNo = 0;
                hlp.ProgNo = prog_ix;
                hlp.SetDest(CSysExHelper.SysexDest.Ram);
                hlp.SetControlDataInSysex();
                fstm.Write(tmpbuf, 0, tmpbuf.Length);
            }

            return fstm.ToArray();
        }

        public void SetAsActivePatch(Patch p)
        {
            _LibDataset.SetAsActivePatch(p);
        }

        public void SendPatchToRam(ref Patch p, bool ForceRamLoad)
        {
            CInteropDevice driver = CInteropAccessor.Get();
            if(driver.IsConnectedToHardware())
            {
                int bankno;
                AssetNode node = _LibDataset.CurrentAssetNode;
                // A patch already in a device bank is played by selecting its slot on the device,
                // with no sysex sent.
                if (!ForceRamLoad && node is DeviceNode)
                {
                    bankno = node.GetBankno();
                    driver.SelectPatch(bankno, p.Index);
                }
                else
                {
                    // We'll need to clone the inner patch which gets modified
                    byte[] tmpbuf = new Byte[p.RawPatch.Length];
                    p.RawPatch.CopyTo(tmpbuf, 0);   // clone the patch buffer
                    // Put into "ram with browse on"
                    CSysExHelper hlp = new CSysExHelper(ref tmpbuf, ref _InteropDevice);
                    hlp.SetDest(CSysExHelper.SysexDest.Ram);
                    hlp.BankNo = 0;
                    hlp.ProgNo = 0;
                    hlp.Name = p.Name;
                    hlp.Genre = p.GenIx;
                    hlp.Category = p.CatIx;
                    hlp.SetControlDataInSysex();
                    Window1 win = this.MainWindow as Window1;
                    win.SetDevConBusy();
                    _InteropDevice.SendSysexToDevice(hlp.Sysex);
                    // After sending, a foreground-patch request is spoofed through the driver.
                    _InteropDevice.SpoofForegroundRequest();
                }
            }
        }

        public void SendBankToDevice(AssetNode bank, int bankno)
        {
            string suffs = "xABCD";
            if(bank != null)
            {
				if ( !COpCheck.CheckFlashWriteOperation ( "SendBank", true ) )
					return;

				// Bank numbers are 1-based here; suffs maps 1 to 4 onto letters, with index 0
				// unused.
				string msg = "Really load device bank-" +
                    suffs[bankno] + "?\n\nThis operation can not be undone.";
                MessageBoxButton buttons = MessageBoxButton.YesNo;
                string caption = "MiniNova Librarian - confirmation required";

                if (MessageBox.Show(msg, caption, buttons) == MessageBoxResult.Yes)
                {
                    int count = bank.Patches.Count;

                    // Sending stops early if the device disconnects mid-bank; patches already
                    // written stay on the device.
                    for (int i = 0; i < count && IsConnectedToDevice(); i++)
                    {
                        Patch p = bank.Patches[i];
                        byte[] sysex = p.RawPatch;
                        CSysExHelper ceh = new CSysExHelper(ref sysex, ref _InteropDevice);
                        ceh.BankNo = bankno;
                        ceh.ProgNo = i;
                        ceh.Name = p.Name;
                        ceh.Genre = p.GenIx;
                        ceh.Category = p.CatIx;
                        ceh.SetDest(CSysExHelper.SysexDest.Flash);
                        ceh.SetControlDataInSysex();
                        Window1 win = this.MainWindow as Window1;
                        win.SetDevConBusy();
                        _InteropDevice.SendSysexToDevice(ceh.Sysex);
                    }
                }
            }
        }

        public bool MaybeUseCurrentPatch(byte[] sysex)
        {
			// The grab dialog is modal, so the main window is brought forward first.
			if ( !MainWindow.IsActive )
				MainWindow.Activate ();

            PatchReceivedDialog prd = new PatchReceivedDialog();

            bool one_selected = _LibDataset.VisualList.SelectedItems.Count == 1;

			if ( one_selected )
			{
				Patch p = _LibDataset.GetSelectedPatch ();
				AssetNode node = _LibDataset.FindAssetNodeById ( p.ParentId );
				// Overwrite is offered only when exactly one patch is selected and its parent can
				// be modified or is a grab folder.
				one_selected &= node.CanModify || node is GrabNode;
			}
			ChoiceDialog.GrabAction act = prd.Get( one_selected );
            Patch plink = null;
            switch (act)
            {
                case ChoiceDialog.GrabAction.AddToDefaultLocation:
                    {
                        plink = Patch.CreateFromSysex(ref sysex);
						// Adding puts a new patch in the default grab folder as an undoable
						// command.
						AssetNode grab_folder = _LibDataset.DefaultGrabFolder;
						_CommandStack.ExecuteCommand ( new ComAddPatchToFolder ( ref _LibDataset, ref plink, ref grab_folder ) );
					}
					break;
                case ChoiceDialog.GrabAction.OverwriteSelected:
                    plink = Patch.CreateFromSysex ( ref sysex );
                    _CommandStack.ExecuteCommand(new ComOverwritePatch(ref _LibDataset, ref plink));
                    break;
                case ChoiceDialog.GrabAction.Ignore:
                    break;
            }
            // Always returns false.
            return false;
        }

		public void ChangePatchCategory ( Patch p, string cat_text )
		{
			AssetNode target = FindAssetByTag ( p.ParentId );
			if ( target is DeviceNode && !COpCheck.CheckFlashWriteOperation ( "Name change", true ) )
				return;

			// An unchanged value adds no command, so the undo stack gets no empty entry.
			if ( p.Category != cat_text )
            {
				_CommandStack.ExecuteCommand ( new ComChangePatchCategory ( ref p, cat_text, ref _LibDataset ) );
			}
		}

		public void ChangePatchGenre ( Patch p, string gen_text )
		{
			AssetNode target = FindAssetByTag ( p.ParentId );
			if ( target is DeviceNode && !COpCheck.CheckFlashWriteOperation ( "Name change", true ) )
				return;

			if ( p.Genre != gen_text )
            {
				_CommandStack.ExecuteCommand ( new ComChangePatchGenre ( ref p, gen_text, ref _LibDataset ) );
			}
		}

		public void PatchNameChanged ( Patch p, string name )
		{
			AssetNode target = FindAssetByTag ( p.ParentId );
			if ( target is DeviceNode && !COpCheck.CheckFlashWriteOperation ( "Name change", true ) )
				return;

			if ( p.Name != name )
            {
				_CommandStack.ExecuteCommand ( new ComChangePatchName ( ref p, name, ref _LibDataset ) );
			}
		}

		/// <summary>
		/// Move a patch up or down in a bank
		/// </summary>
		public bool MovePatchInBank ( Patch p, int dir )
		{
			bool success = false;
			// dir is the step: -1 moves the patch up a slot, +1 down.
			int ix = p.Index + dir;

			AssetNode target = _LibDataset.CurrentAssetNode;
			if ( target.Type == AssetType.Bank )
			{
				if ( !( target is DeviceNode ) || COpCheck.CheckFlashWriteOperation ( "MovePatchInBank", true ) )
				{
					// The target slot must stay inside the bank, so slot 0 cannot move up and the
					// last slot cannot move down.
					if ( ix >= 0 && ix < Glob.Get().NumProgsPerBank )
					{
						_CommandStack.ExecuteCommand ( new ComMoveAssetInBank ( ref p, dir, ref _LibDataset ) );
						success = true;
					}
				}
			}
			return success;
		}

		public bool MaybeUseProgDump ( CSysExHelper seh )
		{
			// The helper's bank and program numbers select which device-bank slot the dumped patch
			// replaces.
			_LibDataset.SyncAssetInDeviceBank ( ref seh );
			return false;
		}
        #endregion

        #region Interlocked Methods
        public void DeviceNotificationReceived()
        {
            // Set flag so that libdata will notice the event
            _DriverInterlock.WaitOne ();
            // Runs on the driver's thread, so it only queues an event under the mutex.
            _EventsFromDevice.Enqueue ( DeviceEvent.ArrivalDeparture );
            _DriverInterlock.ReleaseMutex ();
        }

        public void DeviceStatusReceived()
        {
            _DriverInterlock.WaitOne();
            _EventsFromDevice.Enqueue(DeviceEvent.StatusChanged);
            _DriverInterlock.ReleaseMutex();
        }

        public void InteropError(IntPtr pMessage, int msgLen)
        {
            // extract the nominated number of bytes from the buffer into a C# managed buffer
            Byte[] message_buffer = new Byte[msgLen];
            // msgLen bytes are copied out of the native buffer and decoded as ASCII before
            // queueing.
            Marshal.Copy(pMessage, message_buffer, 0, msgLen);
            string message_data = Encoding.ASCII.GetString(message_buffer);

            // stick it in the queue for processing next pass
            _DriverInterlock.WaitOne();
            _ErrorMessageFromDevice.Enqueue(message_data);
            _DriverInterlock.ReleaseMutex();
        }

        public void DeviceAssetReceived(Int32 len, IntPtr pData)
        {
            // Copy buffer contents to queue
            Byte[] contents = new Byte[len];
            // The packet is copied into managed memory before queueing, so the queue does not
            // depend on the native buffer after this returns.
            Marshal.Copy ( pData, contents, 0, len );
            _DriverInterlock.WaitOne ();
            _SysExPktsFromDevice.Enqueue(contents);
            _DriverInterlock.ReleaseMutex ();
        }

        public void DeviceChecksumReceived(UInt32 sum, Int32 bank, Int32 prog, Int32 block)
        {
            // A block value of 1 marks a whole-bank checksum rather than a per-patch one.
            ChecksumStruct cs = new ChecksumStruct(sum, bank, prog, block == 1);
            _DriverInterlock.WaitOne();
            _ChecksumsFromDevice.Enqueue(cs);
            _DriverInterlock.ReleaseMutex ();
        }

        public void DeviceBankChanged ( UInt32 bank )
            // uses enums +1 1->NumBanksPerDevice, 0 reserved for 'file'
        {
            _DriverInterlock.WaitOne ();
            _BankChangedQueue.Enqueue ( (int)bank );
            _DriverInterlock.ReleaseMutex ();
        }

        public void DeviceProgChanged(uint prog)
        {
            _DriverInterlock.WaitOne();
            _ProgChangedQueue.Enqueue((int)prog);
            _DriverInterlock.ReleaseMutex();
        }

        /// <summary>
        /// Tell the derived interop driver to set up a message callback to handle app specific messages
        /// </summary>
        public void RegisterMessageRelayHook()
        {
            if (_InteropDevice == null)
                return;

            Window1 win1 = MainWindow as Window1;

            // The delegate is kept in a field for the same lifetime reason as the other hooks.
            _MsgRelayHook = new MsgRelayDelegate(win1.MessageRelay);
            IntPtr msg_handle = Marshal.GetFunctionPointerForDelegate(_MsgRelayHook);
            _InteropDevice.RegisterWinMsgCallback(msg_handle);
        }
        #endregion


		#region Bulk Methods

		public void KeyboardDeleteFromList ()
		{
			// Deletes only when the list has a selection.
			if (_LibDataset.GetSelectedPatchList().Count > 0)
			{
				DeleteSelectedPatches ();
			}
		}
        public void KeyboardDeleteFromTree()
        {
            DeleteSelectedNode();
        }

		public void DeleteSelection ()
		{
			// Patches take priority: the selected node is deleted only when no patches are
			// selected.
			if ( _LibDataset.GetSelectedPatchList ().Count > 0 )
			{
				DeleteSelectedPatches ();
			}

			else
			{
				DeleteSelectedNode ();
			}
		}

		#endregion


		#region Service code used externally
		public bool CreateNewBank ()
        {
            bool success = false;
            // Both create methods add the new node under the current node; a null name from the
            // dialog means cancel.
            if (_LibDataset.CurrentAssetNode.CanAddSubfolder)
            {
                // Create new node in 
                StringFromUser box = new StringFromUser();
                string name = box.Get("Enter name of new Bank", "NewBank");
                if (name == null)
                {
                    success = false;
                }
                else
                {
                    _CommandStack.ExecuteCommand(new ComCreateFolder(name, AssetType.Bank, ref _LibDataset));
                    success = true;
                }
            }
            else
            {
                MessageBox.Show("Can't add bank to selected item", "MiniNova Librarian");
            }
            return success;
        }

        public bool CreateNewFolder ()
		{
			bool success = false;
			if ( _LibDataset.CurrentAssetNode.CanAddSubfolder )
			{
				// Create new node in 
				StringFromUser box = new StringFromUser ();
				string name = box.Get ( "Enter name of new folder", "NewFolder" );
				if ( name == null )
				{
					success = false;
				}
				else
				{
					_CommandStack.ExecuteCommand ( new ComCreateFolder ( name, AssetType.Folder, ref _LibDataset ) );
					success = true;
				}
			}
			else
			{
				MessageBox.Show ( "Can't add folder to selected item", "MiniNova Librarian" );
			}
			return success;
		}

		/// <summary>
		/// Before we allow a drag/drop operation, be sure the target is what we really want
		/// </summary>
        public static bool CanDropOnNode(AssetNode tsel, AssetNode srcNode, bool interactive)
        {
            // A target must be modifiable and accept contents, and a device target must also pass
            // the flash-write check.
            bool valid = false;

            // Be sure we're allowed to drop here
            if (tsel != null && tsel.CanModifyContents && tsel.CanAddContents)
            {
				if ( tsel is DeviceNode && !COpCheck.CheckFlashWriteOperation ( "drop",interactive ) )
				{
					valid = false;
				}
				else
					valid = true;
            }

            // Prevent collapsing drop onto source
            if (srcNode != null)
            {
				// Dropping a node onto itself or any of its descendants is refused.
				if ( valid )
					valid = !IsDstInSelf ( srcNode, tsel.Id );
            }

            return valid;
        }

        // Methods to support tree drag/drop

        //
        // Receive a set of patches on the given node
        //
        public void DropPatchlistOnAssetNode(List<Patch> plist, UInt32 node_id)
        {
            // Find a tree node, that supports contents
            AssetNode node = null;
            // Patches are written from slot 0, so a bank takes the same size check.
            node = FindAssetByTag(node_id);

            if (node != null)
            {
                // The patches are written from slot 0, so a bank takes the same size check.
                if (CanDropOnNode(node, null, true) && BankOverflowCheck(node, plist, 0))
                {
                    _CommandStack.ExecuteCommand(new ComDropPatches(ref plist, node, ref _LibDataset, 0,
						System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control) );
                }
            }
        }

        private static bool IsDstInSelf(AssetNode src, UInt32 dst_id)
        {
            // Recursively searches src and every descendant for dst_id.
            if (src.Id == dst_id)
                return true;
            else
            {
                for (AssetNode child = src.FirstChild; child != null; child = child.Sibling)
                {
                    if (IsDstInSelf(child, dst_id))
                        return true;
                }
            }
            return false;
        }
        #endregion


		public AssetNode GetCurrentAssetSet ()
		{
			return _LibDataset.CurrentAssetNode;
		}

		public void AddAssetToAssetList ( AssetNode node, Patch src )
		{
			_LibDataset.AddAssetToAssetList ( node, src );
		}

		public void InsertAssetInAssetList ( int index, Patch patch )
		{
			_LibDataset.InsertAssetInAssetList ( index, patch );
		}

		public void RemoveAssetFromAssetNode ( AssetNode node, UInt32 id )
		{
			_LibDataset.RemovePatchFromAssetNode ( node, id );
		}

		public AssetNode FindAssetByTag ( UInt32 tag )
		{
			return _LibDataset.FindAssetNodeById ( tag );
		}

		public void TreeSelectionChanged ( uint tag )
		{
			_LibDataset.TreeSelectionChanged ( tag );
		}

		public void ListSelectionChanged ()
		{
		}

		#region Misc methods

		public static bool OnGUIThread ()
		{
			return ( Application.Current.Dispatcher.CheckAccess () );
		}

		/// <summary>
		/// Conserve memory by simply adding another variable into the scope (since patches are passed by reference)
		/// </summary>
		public static List<Patch> DuplicatePatchlist (List<Patch> plist)
		{
			// Makes a new list holding the same Patch objects, so trimming or reordering it leaves
			// the source list unchanged while the patches are shared.
			List<Patch> neoList = new List<Patch>();
			foreach ( Patch p in plist )
				neoList.Add ( p );
			return neoList;
		}
		public static string ReplaceBothersInString ( string src, string bothers, string replacement )
		{
			// Each character found in bothers is replaced, so "Bank:1/A" with bothers ":/" and
			// replacement "%" becomes "Bank%1%A".
			StringBuilder sb = new StringBuilder ();
			for ( int i = 0; i < src.Length; i++ )
			{
				char ch = src[i];
				if ( bothers.IndexOf ( ch ) < 0 )  // char not present in bothersome string
				{
					sb.Append ( ch );
				}
				else
					sb.Append ( replacement );
			}
			return sb.ToString ();
		}

		/// <summary>
		/// Helper function for x=y => y=x and vice versa
		/// </summary>
		public static void SwapVar<T> ( ref T lhs, ref T rhs )
		{
			// Swaps the two referenced variables through a temporary.
			T temp;
			temp = lhs;
			lhs = rhs;
			rhs = temp;
		}


		#endregion
	}
}
