/*
 * Application object for a patch librarian that keeps a tree of patch assets, syncs it with a
 * connected synth through a native interop device, and can instead run as a standalone factory
 * patch uploader. Native driver callbacks only copy their data into queues guarded by
 * _DriverInterlock; polling methods such as CheckDriverEvents (librarian mode) and FU_CheckEvents
 * (uploader mode) later drain those queues on the caller's thread and update the views. User edits
 * such as import, paste, drop, rename and delete are first gated by flash-write permission and
 * bank-size checks, then wrapped in command objects and run through _CommandStack so they can be
 * undone. OnStartup picks the mode from the command line, builds the asset collection and
 * registers the callbacks before the device state is first read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows.Input;
using System.Reflection;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Text;

namespace WinLibrarian
{
    /////////////////////////////////////////////////////////////////
    
    public partial class App : Application
    {
        #region member variables_and_enums

        /// <summary>
        /// Loads and saves the asset tree, preferences and static genre/category data; created in
        /// OnStartup or FU_StartupSequence from the data and statics paths.
        /// </summary>
        private SLDataManager   _SLDM;
        /// <summary>
        /// The in-memory patch library with its bound tree and list views; nearly every public
        /// method here either forwards to it or hands it to a command.
        /// </summary>
        private AssetCollection _LibDataset;

        /* device stuff */
        private CInteropDevice _InteropDevice;
        /// <summary>
        /// Last connection state acted upon by CheckDeviceNotifications; an arrival/departure event
        /// that reports this same state is ignored.
        /// </summary>
        private bool _device_already_connected;
        /// <summary>
        /// The hook fields hold the delegates whose function pointers are given to native code;
        /// keeping them in fields stops the garbage collector from reclaiming a delegate while the
        /// driver can still call through its pointer.
        /// </summary>
        private DeviceNotifyDelegate                _DevNotifyHook;
        private DeviceStatusDelegate                _DevStatusHook;
        private DeviceAssetReceivedDelegate         _DevAssetReceivedHook;
        private DeviceChecksumReceivedDelegate      _DevChecksumReceivedHook;
        private DeviceBankChangedDelegate           _DevBankChangedHook;
        private DeviceProgChangedDelegate           _DevProgChangedHook;
        private InteropInternalErrorDelegate        _DevInternalErrorHook;
        private MsgRelayDelegate                    _MsgRelayHook;

        /// <summary>
        /// Undoable command stack: edits are wrapped in Com* command objects and run through
        /// ExecuteCommand, which also drives CanUndo, CanRedo and the undo/redo menu texts.
        /// </summary>
        private ComStack _CommandStack = new ComStack();
        /// <summary>
        /// Tracks progress of a bank synchronisation; the checksum and sysex arrival handlers
        /// report requested and received patches to it.
        /// </summary>
        public  CSyncData SynchronisationData = new CSyncData();

        /// <summary>
        /// Guards every queue below: native callbacks enqueue under it and the polling methods
        /// dequeue under it. A Mutex is owned by the thread that acquired it, so each WaitOne is
        /// paired with ReleaseMutex in the same method.
        /// </summary>
        private Mutex _DriverInterlock = new Mutex();
        /// <summary>
        /// Complete sysex packets copied out of native memory by DeviceAssetReceived, consumed one
        /// per call by CheckSysexArrivals.
        /// </summary>
        private Queue<byte[]>           _SysExPktsFromDevice = new Queue<byte[]>();
        /// <summary>
        /// Per-patch or per-bank checksums from DeviceChecksumReceived; read by
        /// CheckChecksumArrivals in librarian mode and by FU_VerifyChecksum in uploader mode.
        /// </summary>
        private Queue<ChecksumStruct>   _ChecksumsFromDevice = new Queue<ChecksumStruct>();
        private Queue<DeviceEvent>      _EventsFromDevice = new Queue<DeviceEvent>();
        private Queue<string>           _ErrorMessageFromDevice = new Queue<string>();
        /// <summary>
        /// Front-panel program and bank selections reported by the device, consumed by
        /// CheckPatchSelectorEvents.
        /// </summary>
        private Queue<int>              _ProgChangedQueue = new Queue<int>();
        private Queue<int>              _BankChangedQueue = new Queue<int>();

        /// <summary>
        /// Only ArrivalDeparture and StatusChanged are enqueued by the callbacks in this class;
        /// None falls through to the default branches.
        /// </summary>
        public enum DeviceEvent { None, ArrivalDeparture, StatusChanged };

        /* FU = firmware upload support */
        private FuState     _FU_State               = FuState.Start;
        /// <summary>
        /// State of the previous uploader tick; handlers compare it with the current state so entry
        /// actions (texts, colours, timers) run once, on the first tick spent in a state.
        /// </summary>
        private FuState     _FU_PreviousState       = FuState.Start;
        /// <summary>
        /// Upload cursor: zero-based bank being sent and the next program to send in it;
        /// FU_InitStates sets both to 0 before each run.
        /// </summary>
        private int         _FU_CurrentLoadBank     = -1;
        private int         _FU_NextLoadProg        = -1;
        /// <summary>
        /// Counters for one upload run; verification ends when received checksums reach the sent
        /// count, and succeeds only with zero errors and equal counts.
        /// </summary>
        private int         _FU_PatchSentCount      = -1;
        private int         _FU_ChecksumsReceivedCount = -1;
        private int         _FU_ChecksumErrorCount  = -1;
        /// <summary>
        /// Restarted on entering Verify and again on every checksum received, so the timeout
        /// measures silence from the device rather than total verify time.
        /// </summary>
        private DateTime    _FU_VerifyTimeoutStartTime = DateTime.MinValue;
        /// <summary>
        /// Entry time of WaitNext, used only in loop-test mode to restart after a pause.
        /// </summary>
        private DateTime    _FU_WaitEntryTime       = DateTime.MinValue;

        /// <summary>
        /// Starts true so loading cannot begin until an arrival or status event reports protection
        /// off.
        /// </summary>
        private bool        _FU_DeviceProtected     = true;
        /// <summary>
        /// Highest program number whose checksum arrived, per zero-based bank; -1 means none yet.
        /// </summary>
        private int[]       _FU_BankChecks;
        /// <summary>
        /// Bit flags per program slot; a slot counts as verified only when it holds exactly SENT
        /// and OK.
        /// </summary>
        private enum CheckBits { CLEAR = 0x00, SENT=0x1, OK=0x2, FAIL=0x4 };
        /// <summary>
        /// Indexed [bank, program], both zero-based, sized from NumBanksPerDevice and
        /// NumProgsPerBank.
        /// </summary>
        private CheckBits[,] _FU_Bits;
        /// <summary>
        /// Set by the uploader window's buttons and polled in the Initialising state.
        /// </summary>
        private bool        _FU_GoButtonClicked;
        private bool        _FU_ExitButtonClicked;
        /// <summary>
        /// When true, ShuttingDown skips writing the asset file; set for a duplicate instance, a
        /// failed startup and uploader mode.
        /// </summary>
        private bool        _ForcedShutdown         { get; set; }
        /// <summary>
        /// Set by /LoopTest as the second command-line argument: after each run the uploader
        /// restarts by itself and reports memory use.
        /// </summary>
        private bool        _FU_LOOP_TEST;
        private int         _FU_LoopCount;
        private int         _FU_PassCount;
        private long        _FU_PreviousMemoryUsage;
        private long        _FU_MaxMemoryUsage;
        private FUWindow    _FU_Window;
        /// <summary>
        /// Connection flag for uploader mode, refreshed from arrival events and on each tick in the
        /// Start state.
        /// </summary>
        private bool        _FU_DeviceConnected;

        /// <summary>
        /// Uploader states driven by FU_CheckEvents: Initialising waits for Go, Start resets and
        /// reads the connection, Connect waits for a device, Unlock waits for protection off, Load
        /// sends one patch per tick, Verify collects checksums, then DoneGood, DoneFail or Timeout
        /// lead to WaitNext; DevAwol and DevProt report an interruption and return to Start.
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

        #endregion member variables_and_enums

        #region methods
        //////////////////////////////////////////////////////////////////////

        public App()
        {
            // Only one instance may run: GetProcessesByName includes this process, so a count
            // above one means another process with the same assembly name exists, and this one
            // shuts down without saving.
            _ForcedShutdown = false;
            /* test if we are already running here */
            /* if so, force abort */
            Process[] pList = Process.GetProcessesByName(Application.ResourceAssembly.GetName().Name);
            if (pList.Length > 1)
            {
                ForceShutdown();
            }
        }

        public void ForceShutdown()
        {
            // Set before Shutdown so ShuttingDown does not overwrite the asset file.
            _ForcedShutdown = true;
            Shutdown();
        }

        /// INTERFACE TO menus (active state of)
        ///<summary>
        /// Trip wire whilst com thread is active. Used to prevent GUI reentrancy 
        /// whilst long operations are underway
        ///</summary>
        /// 
        public bool ComThreadActive { get { return _CommandStack.CommandActive; } }
        
        public bool CanUndo
        {
            get { return _CommandStack.UndoAvailable; }
        }

        public bool CanRedo
        {
            get { return _CommandStack.RedoAvailable; }
        }

        /// <summary>
        /// Lets the GUI refresh its undo/redo menu items whenever the stack changes.
        /// </summary>
        public void SubscribeToUndoStackChanged(ComStack.UndoStackChangedDelegate stackDelegate)
        {
            _CommandStack.UndoStackChanged += stackDelegate;
        }

        /// <summary>
        /// The Can* queries forward to the asset collection, which decides from the current
        /// selection; they only gate menu and drag state and change nothing.
        /// </summary>
        public bool CanModifySelection()
        {
            return _LibDataset.CanModifySelection();
        }

        public bool CanModifySelectedPatches()
        {
            return _LibDataset.CanModifySelectedPatches();
        }

        public bool CanModifySelectedNode()
        {
            return _LibDataset.CanModifySelectedNode();
        }

        public bool CanCutSelection()
        {
            return _LibDataset.CanCutSelection();
        }

        public bool CanCutSelectedPatches()
        {
            return _LibDataset.CanCutSelectedPatches();
        }

        public bool CanCutSelectedNode()
        {
            return _LibDataset.CanCutSelectedNode();
        }

        public bool CanCopySelection()
        {
            return _LibDataset.CanCopySelection();
        }

        public bool CanCopySelectedPatches()
        {
            return _LibDataset.CanCopySelectedPatches();
        }

        public bool CanCopySelectedNode()
        {
            return _LibDataset.CanCopySelectedNode();
        }

        public bool CanMoveDragSelection(List<Patch> plist)
        {
            return _LibDataset.CanMoveDragSelection(plist);
        }

        public bool CanMoveTreeSelection(AssetNode node)
        {
            // Movable only below the top two tree levels and when neither the node nor its parent
            // is locked; factory, synth and grab nodes are refused. The short-circuit order means
            // node.Parent is read only once Depth < 2 has been ruled out.
            if (node.Depth < 2 || node is FactoryNode || node.Locked || node is SynthNode || node is GrabNode || node.Parent.Locked)
            {
                return false;
            }
            return true;
        }

        public bool CanDragAssetNode(AssetNode node)
        {
            // Same structural rules as CanMoveTreeSelection, but locks are not checked, so a
            // locked node can still start a drag.
            if (node.Depth < 2 || node is FactoryNode || node is SynthNode || node is GrabNode)
            {
                return false;
            }
            return true;
        }

        public bool CanPasteSelection()
        {
            return _LibDataset.CanPasteSelection();
        }

        public bool CanDeleteSelection()
        {
            return _LibDataset.CanDeleteSelection();

        }

        public bool CanDeleteSelectedPatches()
        {
            return _LibDataset.CanDeleteSelectedPatches();
        }

        public bool CanDeleteSelectedNode()
        {
            return _LibDataset.CanDeleteSelectedNode();
        }

        // next operation on stack

        public string NextUndoString
        {
            get { return _CommandStack.NextUndoText; }
        }
        public string NextRedoString
        {
            get { return _CommandStack.NextRedoText; }
        }

        public void InvokeUndo()
        {
            // Wait cursor is shown while the command stack undoes synchronously and cleared
            // afterwards; InvokeRedo does the same for redo.
            Mouse.OverrideCursor = Cursors.Wait;
            _CommandStack.Undo();
            Mouse.OverrideCursor = null;
        }
        public void InvokeRedo()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            _CommandStack.Redo();
            Mouse.OverrideCursor = null;
        }

        public List<Patch> CreatePatchListFromSysexData(ref byte[] data)
        {
            List<Patch> plist = null;
            // IsValidPatchData returns the number of complete patch messages found, so a buffer
            // with three patches yields three Patch objects with Index 0, 1 and 2; a result of 0
            // or less leaves plist null.
            int isPatchData = _InteropDevice.IsValidPatchData(data, data.Length);
            if (isPatchData > 0)
            {
                plist = new List<Patch>();
                // All patch messages share one length taken from the device layer, so each buffer
                // is sized from it.
                int sysex_len = _InteropDevice.GetPatchSysexLength();
                for (int i = 0; i < isPatchData; i++)
                {
                    byte[] ptmp = new byte[sysex_len];
                    // Copies the i-th message out of the whole buffer into ptmp before it becomes
                    // a Patch.
                    _InteropDevice.ExtractOneSysexMessage(data, i, ptmp);
                    Patch p = Patch.CreateFromSysex(ref ptmp);
                    p.Index = i;
                    plist.Add(p);
                }
            }
            return plist;
        }

        // check org'n
        private bool BankOverflowCheck(AssetNode node, List<Patch> plist, int start_ix)
        {
            // Only banks have a fixed size; folders accept any number. Overflow is start_ix +
            // count minus NumProgsPerBank: with bank size 10, start 8 and 5 patches, overflow is
            // 3. OK trims the last 3 from plist in place and returns true; Cancel leaves plist
            // whole and returns false.
            bool keepgoing = true;
            if (node.Type == AssetType.Bank)
            {
                int overflow = (start_ix + plist.Count) - Glob.Get().NumProgsPerBank;
                if (overflow > 0)
                {
                    MessageBoxButton buttonset = MessageBoxButton.OKCancel;
                    string msg = "Too many patches for bank at offset " + start_ix.ToString() + ". Last " + overflow.ToString() + " will be discarded";
                    MessageBoxResult answer = MessageBox.Show(msg, " MiniNova - Bank size exceeded", buttonset);
                    if (answer == MessageBoxResult.Cancel)
                    {
                        keepgoing = false;
                    }
                    else
                    {
                        plist.RemoveRange(plist.Count - overflow, overflow);
                    }
                }
            }
            return keepgoing;
        }

        private int FolderOverflowCheck(AssetNode node, int start_index, int count)
        {
            // Returns how many items would fall past a bank's end, 0 when they fit or the node is
            // not a bank; unlike BankOverflowCheck it neither asks nor trims. Example: bank size
            // 10, start 7, count 5 gives 2.
            if (node.Type == AssetType.Bank)
            {
                int overflow = (start_index + count);
                if (overflow > Glob.Get().NumProgsPerBank)
                {
                    return overflow - Glob.Get().NumProgsPerBank;
                }
            }
            return 0;
        }

        /// IMPORT from external source (load sysexbank)
        ///<summary>
        /// imports a file into the _current asset selection_
        /// DOES NOT OVERWRITE, will add to bank if it is bank
        /// else will append patch to folder as a _new patch_
        /// Will ask for verification if bank size will be 
        /// breached with new items
        ///</summary>
        /// 
        public void ImportSysexToFolder(int targetindex)
        {
            // do this check because it is easy, because currentassetnode is not
            // going to possibly change under our noses. 
            // other commandstack cmds may well change stuff under our noses, but we test those
            // with checks at the point of execution
            if (_LibDataset.CurrentAssetNode is DeviceNode)
            {
                // Device banks are stored in synth flash, so writing must be permitted
                // (interactive check) before any file is chosen.
                if (COpCheck.CheckFlashWriteOperation("import sysex",true)==false)
		        {
			        return;
		        }
            }
            IconTreeViewItem item = _LibDataset.VisualTree.SelectedItem as IconTreeViewItem;
            if (item != null)
            {
                AssetNode folder = null;
                // Tree items carry the node id in Tag; the target is looked up by that id from the
                // tree selection.
                folder = _LibDataset.FindAssetNodeById((uint)item.Tag);
                if (folder != null)
                {
                    OpenFileDialog lLoadSysEx = new OpenFileDialog();
                    lLoadSysEx.DefaultExt = ".syx";
                    lLoadSysEx.Filter = "MIDI SysEx files (.syx)|*.syx";
                    Nullable<bool> result = lLoadSysEx.ShowDialog();
                    if (result == true)
                    {
                        List<Patch> plist;
                        bool b = GetPatchListFromSysExFile(lLoadSysEx.FileName, out plist);
                        if (b)
                        {
                            // Overflow is measured from the first selected list index while the
                            // command inserts at targetindex; Cancel imports nothing.
                            if (!BankOverflowCheck(folder, plist, _LibDataset.GetFirstSelectedIndex()))
                            {
                                return;
                            }
                            // Runs as an undoable command; plist may already have been trimmed to
                            // fit the bank.
                            _CommandStack.ExecuteCommand(new ComImportSysex(ref plist, folder, ref _LibDataset, targetindex));
                        }
                    }
                }
            }
        }

        public bool GetPatchListFromSysExFile(string filename, out List<Patch> plist)
        {
            // A read or parse exception, an empty file, or data without patch messages all end
            // with plist null, a message box and a false result.
            bool success = false;
            plist = null;
            try
            {
                byte[] raw = (byte[])File.ReadAllBytes(filename);
                if (raw.Length > 0)
                {
                    plist = CreatePatchListFromSysexData(ref raw);
                    if (plist != null)
                    {
                        success = true;
                    }
                }
            }
            catch
            {
                plist = null;
            }

            if (success == false)
            {
                MessageBox.Show("Failed to load sysex file", "MiniNova Librarian");
            }
            return success;
        }

        public void PatchListDrop(int index, ref List<Patch> plist)
        {
            // can select between drag and dragcopy
            // default is move from one position to another in list
            // CTRL means force copy
            AssetNode node = _LibDataset.CurrentAssetNode;
            // Dropping into a device bank requires flash-write permission.
            if (_LibDataset.CurrentAssetNode is DeviceNode)
            {
                if (COpCheck.CheckFlashWriteOperation("DropPatch", true) == false)
                {
                    return;
                }
            }

            // Control held at drop time makes the command copy instead of move.
            if (BankOverflowCheck(node, plist, _LibDataset.GetFirstSelectedIndex()))
            {
                _CommandStack.ExecuteCommand(new ComDropPatches(ref plist, node, ref _LibDataset, index, Keyboard.Modifiers == ModifierKeys.Control));
            }
        }

        public void DropSysexPatches(int index, ref List<Patch> plist, UInt32 dst_id)
        {
            /* verbose but reliable */
            AssetNode dst = null;
            // dst_id 0 means the currently selected node; any other value is looked up by id.
            dst = dst_id != 0 ? FindAssetByTag(dst_id) : _LibDataset.CurrentAssetNode;

            // Drops are accepted only onto nodes whose contents may be both modified and extended;
            // an empty list does nothing.
            if (dst != null && plist.Count > 0 && dst.CanModifyContents && dst.CanAddContents)
            {
                if (dst is DeviceNode)
                {
                    if (COpCheck.CheckFlashWriteOperation("drop sysex",true) == false)
                    {
                        return;
                    }
                }
                if (dst.Type == AssetType.Bank)
                {
                    // BankOverflowCheck trims in place, so a bank drop works on a shallow copy and
                    // the caller's plist keeps all its patches.
                    List<Patch> dupel_list = DuplicatePatchlist(plist);
                    if (!BankOverflowCheck(dst, dupel_list, index))
                    {
                        return;
                    }
                    _CommandStack.ExecuteCommand(new ComImportSysex(ref dupel_list, dst, ref _LibDataset, index));
                }
                else
                {
                    // Folders have no size limit, so the original list is used without a check.
                    _CommandStack.ExecuteCommand(new ComImportSysex(ref plist, dst, ref _LibDataset, index));
                }
            }
        }

        /// EXPORT TO FILE (sysex bank or patch)
        /// creates a filename from a tree asset item
        /// for _export_ file format spec
        public string GenerateSysexFileNameFromTree(IconTreeViewItem it)
        {
            // Builds '<parent>_<node>.syx', or '<node>.syx' at the root, then replaces characters
            // unsafe in file names with '%'. Example: parent 'Banks' and node 'My:Set' give
            // 'Banks_My%Set.syx'.
            string filename = "";
            AssetCollection assets = _LibDataset;
            AssetNode node = null;
            AssetNode parent = null;
            if (it != null)
            {
                node = assets.FindAssetNodeById((uint)it.Tag);
                parent = node.Parent;
            }
            if (parent != null)
            {
                filename = parent.Name + "_";
            }
            filename += node.Name + ".syx";
            return ReplaceBothersInString(filename, "\n\t\r()<>/\\\":'", "%");
        }

        /// create a filename based on current time and date
        /// no provision for repeats
        private string DateTimeToFilenameString()
        {
            // Format is DD_MonthName_YYYY__hh.mm.ss with the month name from the current culture;
            // two exports in the same second get the same name.
            string str;
            DateTime d = System.DateTime.Now;
            str = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.MonthNames[d.Month - 1];
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0:D2}_{1}_{2}__",d.Day,str,d.Year);
            sb.AppendFormat("{0:D2}.{1:D2}.{2:D2}",d.Hour,d.Minute,d.Second);
            return sb.ToString();
        }

        public void ExportTreeToSysex()
        {
            AssetNode node = null;
            IconTreeViewItem item = _LibDataset.VisualTree.SelectedItem as IconTreeViewItem;
            if (item != null)
            {
                node = _LibDataset.FindAssetNodeById((uint)item.Tag);
            }
            // Nothing to export when the selected node has no patches, except a synth node, whose
            // patches are held in its child banks.
            if (item == null || node == null || (node.Patches.Count == 0 && !(node is SynthNode)))
            {
                MessageBox.Show("No items to export in current selection", "MiniNova");
                return;
            }

            SaveFileDialog lSaveSysEx = new SaveFileDialog();
            if (node is SynthNode)
            {
                // A whole-synth export is named from the current date and time.
                lSaveSysEx.FileName = "MiniNova" + '_' + DateTimeToFilenameString();
            }
            else
            {
                lSaveSysEx.FileName = GenerateSysexFileNameFromTree(item);
            }
            lSaveSysEx.DefaultExt = ".syx";
            lSaveSysEx.Filter = "MIDI SysEx files (.syx)|*.syx";
            Nullable<bool> result = lSaveSysEx.ShowDialog();

            if (result == true)
            {
                if (node is SynthNode)
                    ExportSynthBanksToSysexFile(node as SynthNode, lSaveSysEx.FileName);
                else
                {
                    int prog_ix = 0;
                    // Device banks and factory banks keep their real bank number in the sysex so
                    // the file can be loaded back into the same place; other folders export with
                    // bank 0. Programs start at 0 in every case.
                    if ((node is DeviceNode) || (node.Type == AssetType.Bank && node.Parent is FactoryNode))
                    {
                        prog_ix = node.GetBankno();
                    }
                    WritePatchesToSysexFile(node.Patches, lSaveSysEx.FileName, prog_ix, 0);
                }
            }
        }

        public void SendBankToDevice(int bankno)
        {
            // Acts only when the tree selection is a BankNode; bankno is the target device bank
            // passed on to the overload.
            AssetCollection assets = _LibDataset;
            IconTreeViewItem tree = assets.VisualTree.SelectedItem as IconTreeViewItem;
            AssetNode node = null;
            if (tree != null)
            {
                node = assets.FindAssetNodeById((uint)tree.Tag);
            }
            if (tree != null && node != null)
            {
                if (node is BankNode)
                    SendBankToDevice(node, bankno);
            }
        }

        // CONTENT
        // reset means refill with null patches
        //

        public void ResetBank()
        {
            // Refills the selected bank with null patches through an undoable command; folders and
            // locked banks are ignored.
            IconTreeViewItem it = _LibDataset.VisualTree.SelectedItem as IconTreeViewItem;
            AssetNode node = null;
            if (it != null)
            {
                node = _LibDataset.FindAssetNodeById((uint)it.Tag);
            }
            if (node != null && node.Type == AssetType.Bank && node.Locked == false)
            {
                if (node is DeviceNode)
                {
                    if (COpCheck.CheckFlashWriteOperation("Reset Bank", true) == false)
                    {
                        return;
                    }
                }
                _CommandStack.ExecuteCommand(new ComResetBank(node, ref _LibDataset));
            }
        }

        /// checks _asynchronous_ queues for
        ///  device and driver events
        ///  connection status
        ///  arrival of patch data
        public void CheckInteropErrors()
        {
            // Shows at most one queued driver error per call; later ones wait for the next poll.
            if (_ErrorMessageFromDevice.Count > 0)
            {
                _DriverInterlock.WaitOne();
                string errmsg = _ErrorMessageFromDevice.Dequeue();
                _DriverInterlock.ReleaseMutex();
                string s = "System error\n\n";
                s += errmsg;
                s += "\n\nYou are advised to restart the Librarian";
                MessageBox.Show(s,"MiniNova Librarian",
                                 MessageBoxButton.OK,
                                 MessageBoxImage.Error);
            }
        }

        public bool DeviceAlreadyConnected
        {
            get { return _device_already_connected; }
            set { _device_already_connected = value; }
        }

        public void CheckDeviceNotifications()
        {
            /* for now we are treating all device messages the same */
            while (_EventsFromDevice.Count > 0)
            {
                _DriverInterlock.WaitOne();
                DeviceEvent e = _EventsFromDevice.Dequeue();
                _DriverInterlock.ReleaseMutex();

                Window1 w = MainWindow as Window1;
                switch (e)
                {
                    // Arrival/departure is re-evaluated from the live connection state; when it
                    // matches DeviceAlreadyConnected the method returns at once, leaving any later
                    // queued events for the next call.
                    case DeviceEvent.ArrivalDeparture:
                        {
                            //
                            // this will happen also if device is just protected
                            //  because it causes an unecessary re-request of all banks
                            //
                            CInteropDevice interop = CInteropAccessor.Get();
                            bool b = interop.IsConnectedToHardware();
                            if (b == DeviceAlreadyConnected)
                            {
                                return;
                            }
                            // On a real change: enable or grey the device root and buttons; on
                            // connect ask for the current patch selection and show lock icons; on
                            // disconnect clear the active patch; then record the state and request
                            // a full bank resync.
                            SetDeviceRootEnable();
                            w.SetUpDownGrabButtonEnable(b);
                            w.EnableBlankButton(b);
                            if (b == true)
                            {
                                interop.RequestCurrentPatchSelection();
                                SetProtectedIconsState(CInteropAccessor.Get().DeviceIsProtected());
                            }
                            else
                            {
                                SetAsActivePatch(null);
                            }
                            DeviceAlreadyConnected = b;
                            w.SetInitialMenuState();
                            SyncWithDeviceBanks();
                            _LibDataset.Refresh();
                        }
                        break;
                    case DeviceEvent.StatusChanged:
                        CInteropDevice dev = CInteropAccessor.Get();
                        bool isprot = dev.DeviceIsProtected();
                        // Connected is always set here; Protected is added when flash is
                        // write-protected, NoState otherwise.
                        DevConStat state = DevConStat.Connected | (isprot ? DevConStat.Protected : DevConStat.NoState);
                        SetProtectedIconsState(isprot);
                        w.SetDeviceConnectionStatus(state);
                        break;
                    default:
                        break;
                }
            }
        }

        public void KeyboardDeleteFromList()
        {
            // Delete key in the list acts only when patches are selected.
            if (_LibDataset.GetSelectedPatchList().Count > 0)
            {
                DeleteSelectedPatches();
            }
        }
        public void KeyboardDeleteFromTree()
        {
            DeleteSelectedNode();
        }

        public void DeleteSelection()
        {
            // by list is right because we check count in call
            if (_LibDataset.GetSelectedPatchList().Count > 0)
            {
                DeleteSelectedPatches();
            }
            else
            {
                DeleteSelectedNode();
            }
        }

        private int CheckPatchSelectorEvents()
        {
            bool do_update = false;
            // Handles at most one bank and one program change per call. Banks from the device are
            // 1-based (1..NumBanksPerDevice) and programs 0-based (0..NumProgsPerBank-1); values
            // outside those ranges are dropped.
            if (_BankChangedQueue.Count > 0)
            {
                _DriverInterlock.WaitOne();

                int new_bank_sel = _BankChangedQueue.Dequeue();
                _DriverInterlock.ReleaseMutex();
                if (new_bank_sel > 0 && new_bank_sel <= Glob.Get().NumBanksPerDevice)
                {
                    _LibDataset._CurrentDevBank = new_bank_sel;
                    do_update = true;
                }
            }

            if (_ProgChangedQueue.Count > 0)
            {
                _DriverInterlock.WaitOne();
                int new_prog_sel = _ProgChangedQueue.Dequeue();
                _DriverInterlock.ReleaseMutex();
                if (new_prog_sel >= 0 && new_prog_sel < Glob.Get().NumProgsPerBank)
                {
                    _LibDataset._CurrentDevProg = new_prog_sel;
                    do_update = true;
                }
            }

            if (do_update)
            {
                // FindDevicePatch below takes a zero-based bank, hence the -1: device bank 2,
                // program 5 looks up bank index 1, program 5 and makes it the active patch.
                Window1 window = (Window1)MainWindow;
                /* update GUI */
                window.UpdatePatchSelection(_LibDataset._CurrentDevBank,_LibDataset._CurrentDevProg);
                /* make LCD match eventually to device state */
                Patch asp = _LibDataset.FindDevicePatch(_LibDataset._CurrentDevBank - 1, _LibDataset._CurrentDevProg);
                SetAsActivePatch(asp);
                window.UpdateUpDownGrabButtonState();
            }
            // Returns 1 when the GUI was updated, 0 otherwise.
            return do_update ? 1 : 0;
        }

        private int CheckChecksumArrivals()
        {
            int o = 0;
            // Only the checksums present at entry are processed; ones arriving meanwhile wait for
            // the next call.
            int queuesize = _ChecksumsFromDevice.Count;
            while(queuesize-- > 0)
            {
                _DriverInterlock.WaitOne();
                ChecksumStruct cs = _ChecksumsFromDevice.Dequeue();
                _DriverInterlock.ReleaseMutex();

                // Whole-bank checksums are only logged; per-patch checksums drive the resync.
                if (cs.Block == true)
                {
                    /* apparently: */
                    /* we don't need this, the sysex answer takes care of it? */
                    System.Console.WriteLine(" received bank {0} checksum: 0x{1,8:X8}", cs.Bank, cs.Sum);
                }
                else
                {
                    /* record delivery time */
                    SynchronisationData.UpdateMaxima(cs.Bank-1,cs.Prog);

                     /* set devcon busy */
                    Window1 window = (Window1)MainWindow;
                    window.SetDevConBusy();

                    /* compare checksums */
                    uint cp = _LibDataset.CalcChecksum(cs.Bank-1, cs.Prog, cs.Block, _InteropDevice);
                    // A device checksum that differs from one computed over the library copy (bank
                    // converted to zero-based) marks that stored patch as stale, so only that
                    // patch is requested again and counted as outstanding; the method returns 1
                    // when any such request was made.
                    if (cp != cs.Sum)
                    {
                        SynchronisationData.AnotherPatchRequested();
                        _InteropDevice.RequestSpecificPatch(cs.Bank, cs.Prog);
                        o = 1;
                    }
                }
            }
            return o;
        }

        public int CheckSysexArrivals()
        {
            int o = 0;
            // Handles at most one packet per call; sysex that is not patch data is discarded after
            // parsing.
            if (_SysExPktsFromDevice.Count > 0)
            {
                _DriverInterlock.WaitOne();
                byte[] pkt = _SysExPktsFromDevice.Dequeue();
                _DriverInterlock.ReleaseMutex();
                CSysExHelper seh = new CSysExHelper(ref pkt, ref _InteropDevice);
                if (seh.IsPatchData)
                {
                    /* all patch data on its way needs to be checked for name */
                    /* but we know its not a host or ram request */
                    _InteropDevice.ExtractNameFromAsset(pkt);
                    /* process */
                    if (seh.IsCurrentPatch)
                    {
                        /* *ASYNCHRONOUS* in amongst other patch arrivals */
                        /* this can only happen if the selected patch is changed
                           on the device itself */
                        MaybeUseCurrentPatch(pkt);
                    }
                    else if (seh.IsProgDump)
                    {
                        /* we are reporting this instant by instant to the GUI,
                         * but could wait until all is loaded, like we usually
                         * do (assumed to be unavoidable by the sysex standard, 
                         * hence better for "real" sysex where no indexes are 
                         * allowed to control loading progress)
                         * anyway, by running indiv prog dump we can
                         * avoid all resyncs as those not changed are
                         * kept constant in the tree - we have to go and
                         * request any changed ones however and sync
                         * the progs around there to the new state
                         * so we run _another_ queue controller to get the
                         * other top up requests
                         */


                        o = 1;
                        // Program dumps count toward the running sync and make the method return
                        // 1; the busy indicator is refreshed only while a sync is in progress.
                        SynchronisationData.AnotherPatchReceived();
                        if (SynchronisationData.SyncInProgress == true)
                        {
                            Window1 window = (Window1)MainWindow;
                            window.SetDevConBusy();
                        }
                        MaybeUseProgDump(seh);
                    }
                }
            }
            return o;
        }

        /// RUN LOOP for Astral Device Actions
        ///<summary>
        /// check events, return busy if there are more operations pending
        /// this _must_ be able to run standalone
        ///</summary>
        /// it is possible we need to keep a lock around all this, events are
        /// asynchronous - we now have a spin lock on the queues
        public void CheckDriverEvents()
        {
            // Order of checks: driver errors, connection changes (which may start a resync), sysex
            // packets, checksums, then front-panel selection changes.
            int o = 0;
            CheckInteropErrors();

            CheckDeviceNotifications();
            o += CheckSysexArrivals();
            o += CheckChecksumArrivals();
            CheckPatchSelectorEvents();
        }

        /// AUTOSAVE -
        ///<summary>
        /// just write it out, overwrite previous, 
        ///</summary>
        /// 
        public void RunAutosave()
        {
            // Writes the library to XmlAssetDirPath plus XmlAssetFilename, overwriting any
            // previous file there.
            string filename = Glob.Get().XmlAssetDirPath + "\\" + Glob.Get().XmlAssetFilename;
            _SLDM.MakeAutosaveFile(ref _LibDataset, filename);
        }

        // DEVICE
        // data_captive - register these only when waiting for data, and need the requests to
        // be stamped with responses, otherwise the functions are registered and unpredictable
        // data could come in at other times, standard data (messages from the device
        // for synth stuff)

        /// request a program dump; this is _asynchronous_ 
        /// overlapping calls presumably build up on the device side!
        /// 
        /// anyway, you have to write this in a non-blocking way also
        /// because the main app thread needs to get on with stuff like
        /// pumping messages
        ///

        public void RequestCurrentPatchFromDevice()
        {
            // The request is asynchronous; the patch arrives later through DeviceAssetReceived and
            // CheckSysexArrivals.
            if (_InteropDevice != null)
            {
                /* set devcon busy */
                Window1 window = (Window1)MainWindow;
                window.SetDevConBusy();

                _InteropDevice.RequestForegroundPatch();
            }
        }

        public void LocateAndSelectPatch(Patch p)
        {
            if (p != null)
            {
                // Selects the patch's parent node in the tree first, so the list shows that node's
                // patches, then selects the patch within it.
                AssetNode node = FindAssetByTag(p.ParentId);
                if (node != null)
                {
                    _LibDataset.TreeSelectionChanged(node);
                    _LibDataset.SetSelectedPatch(p);
                }
            }
        }
 
        /// USER - DEVICE -> DEVICE (listen to sound)
        /// enqueues a send
        public void ListenToPatch(ref Patch p)
        {
            // Forces a RAM send even when the current node is a device bank, so the sound is sent
            // as data rather than selected by bank and program.
            SendPatchToRam(ref p, true);
        }

        /// ExportSynthBanksToSysexFile
        /// 
        // implementation of: user asks to save ALL WHOLE SYNTH with filedialog
        // with sysex bank filtering -> so this is file based ops, with dialog
        // setup by caller
        //
        private void ExportSynthBanksToSysexFile(SynthNode synth, string filename)
        {
            int bankno;
            FileStream lWriteToFile = null;
            try
            {
                // The file holds every device bank in order, each message stamped with its real
                // 1-based bank, 0-based program and a flash destination, so it can be reloaded
                // into the same slots.
                lWriteToFile = File.Create(filename);
                if (lWriteToFile != null)
                {
                    // SynthNode -> DeviceNode -> BankNode+
                    DeviceNode banknode = (DeviceNode)synth.FirstChild;
                    {
                        // we need to write the actual banknumber in the sysex
                        // else we can't re-read them in
                        for (bankno = 1; bankno <= Glob.Get().NumBanksPerDevice; bankno++)
                        {
                            // Program numbers restart at 0 for each bank.
                            int progno = 0;
                            // banknode is a banknode !
                            foreach (Patch pat in banknode.Patches)
                            {
                                // create a copy (sacrificial)
                                // don't copy the name to the rawpatch though !
                                byte[] tr = new byte[pat.RawPatch.Length];
                                // The copy is edited, so the stored patch's RawPatch keeps its own
                                // header fields.
                                pat.RawPatch.CopyTo(tr, 0);
                                CSysExHelper sh = new CSysExHelper(ref tr, ref _InteropDevice);
                                sh.Name = pat.Name;
                                sh.BankNo = bankno;
                                sh.ProgNo = progno++;
                                sh.SetDest(CSysExHelper.SysexDest.Flash);
                                sh.Category = pat.CatIx;
                                sh.Genre = pat.GenIx;
                                // Writes name, bank, program, destination, category and genre into
                                // the copied bytes before they go to the file.
                                sh.SetControlDataInSysex();
                                lWriteToFile.Write(tr, 0, tr.Length);
                            }
                            // Moves to the next bank by sibling; the cast expects all
                            // NumBanksPerDevice siblings to be DeviceNodes, and a missing or
                            // different node throws into the catch below, which closes the file
                            // and shows the error.
                            banknode = (DeviceNode)banknode.Sibling;
                        }
                    }
                    lWriteToFile.Close();
                }
                else
                {
                    MessageBox.Show("Failed to create sysex file", "MiniNova file creation error"
                                                                , MessageBoxButton.OK
                                                                , MessageBoxImage.Error);
                }
            }
            catch (Exception e)
            {
                if (lWriteToFile != null)
                    lWriteToFile.Close();
                MessageBox.Show(e.Message, "MiniNova file write error"
                                         , MessageBoxButton.OK
                                         , MessageBoxImage.Error);
            }
        }

        /// WritePatchesToSysexFile
        /// 
        // used for export sysex patches - bank sends & patch requests
        // prog_ix is set for requests and for sends from bank, the other case- 
        // exporting selection, uses index in its own sysexstream for prog
        // Although, when we export the sysex in its entirety we pretend that bank number and prog#
        // are actual values relative to a real device, not index relative to the folder
        // without this, the sysex can't be loaded either through the device or through the librarian
        // but we actuall set the tree or folder structure in the first byte as index anyway,
        // and can use that on the way back in 
        // we do this by defining the bankno and progno even on export of a group, but once imported
        // again its all one folder
        /// 
        // only ever called from bank (send/delete) and from patch list selection
        // export sysex, single or banks
        //
        private void WritePatchesToSysexFile(List<Patch> plist, string filename, int bankno, int prog_ix)
        {
            // Nothing is written, not even an empty file, for a null or empty list.
            if (plist != null && plist.Count > 0)
            {
                FileStream lWriteToFile = null;
                try
                {
                    lWriteToFile = File.Create(filename);
                    if (lWriteToFile != null)
                    {
                        // One buffer sized from the first patch is reused for every message, each
                        // copy overwriting the previous bytes.
                        byte[] tr = new byte[plist[0].RawPatch.Length];
                        foreach (Patch pat in plist)
                        {
                            /* use spoofed bank/prog if the whole device is being exported */
                            /* otherwise just use what is on the folder (hmm....) */
                            pat.RawPatch.CopyTo(tr, 0);
                            CSysExHelper sh = new CSysExHelper(ref tr, ref _InteropDevice);
                            sh.Name = pat.Name;
                            sh.BankNo = bankno;
                            // Programs count up from prog_ix: starting at 0 with three patches
                            // gives 0, 1, 2, all with the same bankno.
                            sh.ProgNo = prog_ix++;
                            // A single patch is marked for RAM, several for the Free destination.
                            if (plist.Count == 1)
                            {
                                sh.SetDest(CSysExHelper.SysexDest.Ram);
                            }
                            else
                            {
                                sh.SetDest(CSysExHelper.SysexDest.Free);
                            }
                            sh.Category = pat.CatIx;
                            sh.Genre = pat.GenIx;
                            sh.SetControlDataInSysex();
                            lWriteToFile.Write(tr, 0, tr.Length);
                        }
                        lWriteToFile.Close();
                    }
                    else
                    {
                        MessageBox.Show("Failed to create sysex file", "MiniNova file creation error"
                                                                    , MessageBoxButton.OK
                                                                    , MessageBoxImage.Error);
                    }
                }
                catch (Exception e)
                {
                    if (lWriteToFile != null)
                        lWriteToFile.Close();
                    MessageBox.Show(e.Message, "MiniNova file write error"
                                             , MessageBoxButton.OK
                                             , MessageBoxImage.Error);
                }
            }
        }

        /// GENERATES A NAME (PATCHLIST, SELECTION)
        ///<summary>
        /// GENERATES A NAME (PATCHLIST, SELECTION)
        ///</summary>
        /// <returns></returns>
        public string GenerateSysexFileNameFromSelection()
        {
            string filename = "";
            List<Patch> sellist = _LibDataset.GetSelectedPatchList();
            if (sellist != null && sellist.Count > 0)
            {
                AssetNode node = _LibDataset.CurrentAssetNode;
                // Name is '<folder>_<patch>.syx' for one patch or '<folder>_PatchSelection.syx'
                // for several; empty when nothing is selected.
                filename = node.Name + "_";

                if (sellist.Count == 1)
                {
                    filename += sellist[0].Name;
                }
                else
                {
                    filename += "PatchSelection";
                }
                // seems like a corner case - name ending in " "
                // needs special handling loop in case the user
                // screws up product name????!!!
                while (filename.EndsWith(" "))
                {
                    // Trailing spaces are stripped before the extension so a patch named 'Pad  '
                    // does not give 'Pad  .syx'.
                    filename = filename.Remove(filename.Length - 1, 1);
                }
                filename += ".syx";
                // Same unsafe characters as the tree version plus '|'.
                filename = ReplaceBothersInString(filename, "|\n\t\r()<>/\\\":'", "%");
            }
            return filename;
        }

        /// saves _all of the patches in the current patchselection list_ 
        /// without modification to the current set into a file
        public void ExportSelectedPatchesToSysexFile()
        {
            List<Patch> plist = _LibDataset.GetSelectedPatchList();
            if (plist != null && plist.Count > 0)
            {
                AssetNode node = _LibDataset.CurrentAssetNode;
                SaveFileDialog savepatch = new SaveFileDialog();
                savepatch.FileName = GenerateSysexFileNameFromSelection();
                savepatch.DefaultExt = ".syx";
                savepatch.Filter = "MIDI SysEx files (.syx)|*.syx";
                Nullable<bool> result = savepatch.ShowDialog();
                // Bank 0 and programs from 0 upward are written, so the export carries no real
                // device position.
                if (result == true)
                {
                    /* we _want no indication of bank/prog here _unless_ the collection is
                     * the device, and therefore represents a bank for saveall/load !!!*/
                    WritePatchesToSysexFile(plist, savepatch.FileName, 0, 0);
                }
            }
        }

        /// ASSET/SYSEX MATCHING
        ///<summary>
        /// due to explicit sysex header addition here, the name in sysex
        /// also gets updated here
        ///</summary>
        /// <returns></returns>
        /// 
        public byte[] GetSysExRawDataFromPatchList(List<Patch> plist)
        {
            // Builds one concatenated byte stream of RAM-destined messages; each patch is copied
            // first so the caller's RawPatch arrays are left as they were.
            MemoryStream ms = new MemoryStream();

            int prog_ix = 0;
            foreach (Patch p in plist)
            {
                // important to copy so that the caller does not
                // inherit our subsequent modifications to the rawpatch ! 
                byte[] tr = new byte[p.RawPatch.Length];
                p.RawPatch.CopyTo(tr, 0);
                CSysExHelper sh = new CSysExHelper(ref tr, ref _InteropDevice);
                sh.Name = p.Name;
                sh.Genre = p.GenIx;
                sh.Category = p.CatIx;
                sh.BankNo = 0;  // invalid LCIS bank
                // Each message gets bank 0 and the program value prog_ix, which is 0 for every
                // patch here.
                sh.ProgNo = prog_ix;
                sh.SetDest(CSysExHelper.SysexDest.Ram);
                sh.SetControlDataInSysex();
                ms.Write(tr, 0, tr.Length);
            }
            return ms.ToArray();
        }
        public void SetAsActivePatch(Patch p)
        {
            _LibDataset.SetAsActivePatch(p);
        }

        /// SENDPATCHTORAM -  API CALL 
        ///<summary>
        /// walks over the patch, resolves any interpatch knowledge
        /// updates name/pn, applies the header & checksumming
        ///</summary>
        /// 
        public void SendPatchToRam(ref Patch p, bool ForceRamLoad)
        {
            // Does nothing when no hardware is connected.
            CInteropDevice di = CInteropAccessor.Get();
            if (di.IsConnectedToHardware())
            {
                // special case here - node is _not_ current node in the _list_
                // this is effectively an UP or DOWN send
                AssetNode node = _LibDataset.CurrentAssetNode;
                // For a device bank (unless ForceRamLoad) no data is sent: the device is told to
                // select bank GetBankno() and program p.Index, and it reports the new current
                // patch itself.
                if (!ForceRamLoad && (node is DeviceNode))
                {
                    /* LCIS requirements ! - treat as a DOWN or UP send */
                    /* will come back as at most a "current patch update */
                    int progno;
                    int banksel = new int();
                    banksel = node.GetBankno();
                    progno = p.Index;

                    /* send a spoofed request directly if it is a device patch */
                    di.SelectPatch(banksel, progno);
                    return;
                }
                
                // Otherwise a copy is stamped with RAM destination and bank/program 0, sent, and
                // then SpoofForegroundRequest is called on the device layer.
                byte[] tr = new byte[p.RawPatch.Length];
                p.RawPatch.CopyTo(tr, 0);
                CSysExHelper sh = new CSysExHelper(ref tr, ref _InteropDevice);
                sh.SetDest(CSysExHelper.SysexDest.Ram);
                sh.BankNo = 0;   /* invalid LCIS */
                sh.ProgNo = 0;   /* invalid LCIS */
                sh.Name = p.Name;
                sh.Genre = p.GenIx;
                sh.Category = p.CatIx;
                sh.SetControlDataInSysex();

                /* set devcon busy */
                Window1 window = (Window1)MainWindow;
                window.SetDevConBusy();

                _InteropDevice.SendSysexToDevice(sh.Sysex);
                _InteropDevice.SpoofForegroundRequest();
            }
        }

        public void SendBankToDevice(AssetNode bank, int bankno)
        {
            // bankno indexes this string, so 1 to 4 show letters A to D in the prompt; 0 shows 'x'
            // and values above 4 throw.
            string bchar = "xABCD";
            if (bank != null)
            {
                // Flash permission is checked before the confirmation prompt.
                bool allowed = COpCheck.CheckFlashWriteOperation("SendBank",true);
                if (allowed == false)
                {
                    return;
                }

                string msg = "Really load device bank-" + bchar[bankno] + "?\n\nThis operation can not be undone.";
                MessageBoxButton buttonset = MessageBoxButton.YesNo;
                string caption = "MiniNova Librarian - confirmation required";
                MessageBoxResult answer = MessageBox.Show(msg, caption, buttonset);
                if (answer == MessageBoxResult.Yes)
                {
                    /* we do use the progno index here to re-write the sysex
                     * otherwise deleted progs would cause bad indexing on
                     * reload */
                    int n = bank.Patches.Count;
                    // Sending stops early if the device disconnects mid-bank. Each program is
                    // stamped with its list position, so gaps left by deleted patches do not shift
                    // later patches on reload.
                    for (int i = 0; i < n && IsConnectedToDevice(); i++)
                    {
                        Patch p = bank.Patches[i];
                        // Unlike the export paths, this passes the patch's own RawPatch array to
                        // the helper instead of a copy.
                        byte[] raw = p.RawPatch;
                        CSysExHelper sh = new CSysExHelper(ref raw, ref _InteropDevice);
                        sh.BankNo = bankno;
                        sh.ProgNo = i;
                        sh.Name = p.Name;
                        sh.SetDest(CSysExHelper.SysexDest.Flash);
                        sh.SetControlDataInSysex();

                        /* set devcon busy */
                        Window1 window = (Window1)MainWindow;
                        window.SetDevConBusy();

                        _InteropDevice.SendSysexToDevice(sh.Sysex);
                    }
                }
            }
        }

        /// LISTENING TO INCOMING SYSEX DATA FROM DEVICE ACTIVITY
        ///<summary>
        /// filter events from events from synatx dump if they
        /// are interesting subsets
        ///</summary>
        // syx file ram dump - we need to check if it is presented to us, and use it as
        //  the displayed patch without any messing around, and without any requests

        public bool MaybeUseCurrentPatch(byte[] sysex)
        {
            AssetCollection assets = _LibDataset;
            if (MainWindow.IsActive == false)
            {
                MainWindow.Activate();
            }

            PatchReceivedDialog pr = new PatchReceivedDialog();
            // The flag given to the dialog is true only when exactly one patch is selected and its
            // parent node is modifiable or a grab node.
            bool disabled_selected = false;
            if (assets.VisualList.SelectedItems.Count == 1)
            {
                Patch item = assets.GetSelectedPatch();
                AssetNode node = _LibDataset.FindAssetNodeById(item.ParentId);
                disabled_selected = node.CanModify || node is GrabNode;
            }
            
            ChoiceDialog.GrabAction action = pr.Get(disabled_selected);
            // we always use this number to indicate that we _did_ decide
            // to use the presented patch dump, whether or not it was
            // transaparent or we will be actively doing somehting with it
            Patch p = null;
            // Add creates a Patch from the dump in the default grab folder; Overwrite replaces the
            // selected patch; both run as undoable commands, and Ignore does nothing. The result
            // is false in every case.
            switch (action)
            {
                case ChoiceDialog.GrabAction.AddToDefaultLocation:
                    p = Patch.CreateFromSysex(ref sysex);
                    AssetNode node = _LibDataset.DefaultGrabFolder;
                    _CommandStack.ExecuteCommand(new ComAddPatchToFolder(ref _LibDataset, ref p, ref node));
                    break;
                case ChoiceDialog.GrabAction.OverwriteSelected:
                    p = Patch.CreateFromSysex(ref sysex);
                    _CommandStack.ExecuteCommand(new ComOverwritePatch(ref _LibDataset, ref p));
                    break;
                case ChoiceDialog.GrabAction.Ignore:
                    break;
            }

            return false;
        }

        public void ChangePatchCategory(Patch p, string cat_text)
        {
            // Editing a patch held in a device bank needs flash permission; the command runs only
            // when the category actually changes, so choosing the same value adds nothing to the
            // undo stack.
            AssetNode node = FindAssetByTag(p.ParentId);
            if (node is DeviceNode)
            {
                if (COpCheck.CheckFlashWriteOperation("Name change", true) == false)
                {
                    return;
                }
            }
            if (p.Category != cat_text)
            {
                _CommandStack.ExecuteCommand(new ComChangePatchCategory(ref p, cat_text, ref _LibDataset));
            }
        }

        public void ChangePatchGenre(Patch p, string gen_text)
        {
            // Same flash and unchanged-value rules as ChangePatchCategory, applied to the genre.
            AssetNode node = FindAssetByTag(p.ParentId);
            if (node is DeviceNode)
            {
                if (COpCheck.CheckFlashWriteOperation("Name change",true) == false)
                {
                    return;
                }
            }
            if (p.Genre != gen_text)
            {
                _CommandStack.ExecuteCommand(new ComChangePatchGenre(ref p, gen_text, ref _LibDataset));
            }
        }

        // if the patch is in flash bank, testing flashok is done here
        public void PatchNameChanged(Patch p, string name)
        {
            // Same flash and unchanged-value rules as the category and genre setters, applied to
            // the name.
            AssetNode node = FindAssetByTag(p.ParentId);
            if (node is DeviceNode)
            {
                if (COpCheck.CheckFlashWriteOperation("Name change", true) == false)
                {
                    return;
                }
            }
            if (p.Name != name)
            {
                _CommandStack.ExecuteCommand(new ComChangePatchName(ref p, name, ref _LibDataset));
            }
        }

        public bool MovePatchInBank(Patch p, int dir)
        {
            bool b = false;
            // New index is the current one plus dir and must stay within 0..NumProgsPerBank-1, so
            // moving index 0 with dir -1 returns false. Only banks are handled; folders return
            // false.
            int ni = p.Index + dir;
            AssetNode node = _LibDataset.CurrentAssetNode;
            if (node.Type == AssetType.Bank)
            {
                if (node is DeviceNode)
                {
                    if (COpCheck.CheckFlashWriteOperation("MovePatchInBank", true) == false)
                    {
                        return b;
                    }
                }
                if (ni >= 0 && ni < Glob.Get().NumProgsPerBank)
                {
                    _CommandStack.ExecuteCommand(new ComMoveAssetInBank(ref p, dir, ref _LibDataset));
                    b = true;
                }
            }
            return b;
        }

        // device prog dump - check if inside device bank, and write it in if it is
        // or don't write it in
        public bool MaybeUseProgDump(CSysExHelper seh)
        {
            // The collection decides whether the dump matches a device bank slot and updates it;
            // the result is always false.
            _LibDataset.SyncAssetInDeviceBank(ref seh);
            return false;
        }

        /// EVENTS FROM DEVICE
        ///<summary> called directly from _opsys_ message pump ! 
        /// dll callbacks (thru delegates) from CInterop 
        /// these _capture_ data from the device, and
        /// locks are cheap enough to just use those rather
        /// than shadow everything with commandthread pipe - 
        /// minimising complexity of getting asynchronous events
        /// from device behind the GUIthreadlock (need to do
        /// old fashoned invoke/thread data stuff then) 
        /// </summary>

        // asynchronous DEVICE NOTIFICATION
        // we look here for messages that are sent by the opsys
        // we handle these to actual actionable hardware things and ignore others

        public void DeviceNotificationReceived()
        {
            // Runs on the driver's callback and only enqueues; all GUI work happens later in the
            // polling methods.
            _DriverInterlock.WaitOne();
            _EventsFromDevice.Enqueue(DeviceEvent.ArrivalDeparture);
            _DriverInterlock.ReleaseMutex();
        }
        public void DeviceStatusReceived()
        {
            _DriverInterlock.WaitOne();
            _EventsFromDevice.Enqueue(DeviceEvent.StatusChanged);
            _DriverInterlock.ReleaseMutex();
        }

        /// EVENTS FROM DEVICE
        ///<summary> Callback error handler for internal errors
        ///      encountered by driver and surfaced to gui
        ///</summary>
        public void InteropError(IntPtr pMessage,int msgLen)
        {
            // Copies msgLen bytes from native memory and decodes them as ASCII before queuing them
            // for CheckInteropErrors.
            byte[] msgbytes = new byte[msgLen];
            Marshal.Copy(pMessage, msgbytes, 0, msgLen);
            string msg = Encoding.ASCII.GetString(msgbytes);
            _DriverInterlock.WaitOne();
            _ErrorMessageFromDevice.Enqueue(msg);
            _DriverInterlock.ReleaseMutex();
        }

        // asynchronous DEVICE ASSET
        // handling fully composed asset update, thru rawpatch or other non discrete data
        public void DeviceAssetReceived(Int32 len, IntPtr pData)
        {
            // Copies the packet into a managed array so the queue holds its own bytes rather than
            // a native pointer.
            byte[] src = new byte[len];
            System.Runtime.InteropServices.Marshal.Copy(pData, src, 0, len);

            _DriverInterlock.WaitOne();
            _SysExPktsFromDevice.Enqueue(src);
            _DriverInterlock.ReleaseMutex();
        }

        // asynchronous DEVICE CHECKSUM
        // handling _per bank or per patch_ checksum events
        public void DeviceChecksumReceived(UInt32 sum, Int32 bank, Int32 prog, Int32 block)
        {
            // block==1 marks a whole-bank checksum; any other value is a per-patch one.
            ChecksumStruct csum = new ChecksumStruct(sum,bank,prog,block==1);
            _DriverInterlock.WaitOne();
            _ChecksumsFromDevice.Enqueue(csum);
            _DriverInterlock.ReleaseMutex();
        }
        // DEVICE PATCH SELECTOR STATUS
        // bank or patch has changed event (front panel controll)
        public void DeviceBankChanged(UInt32 bank)
        {
            // Stored as given; range checks happen in CheckPatchSelectorEvents.
            _DriverInterlock.WaitOne();
            _BankChangedQueue.Enqueue((int)bank);
            _DriverInterlock.ReleaseMutex();
        }
        public void DeviceProgChanged(UInt32 prog)
        {
            _DriverInterlock.WaitOne();
            _ProgChangedQueue.Enqueue((int)prog);
            _DriverInterlock.ReleaseMutex();
        }

        /// FORWARD MESSAGE TO GUI FROM INTEROP
        ///<summary>
        /// initialse connection to handle notifications from opsys
        /// and windows decice drivers
        ///</summary>
        public void RegisterMessageRelayHook()
        {
            // Without an interop device there is nothing to register. The delegate is kept in
            // _MsgRelayHook so it stays alive while native code holds its pointer.
            if (_InteropDevice == null)
            { return; }

            Window1 mainwin = MainWindow as Window1;
            _MsgRelayHook = new MsgRelayDelegate(mainwin.MessageRelay);
            IntPtr fp = Marshal.GetFunctionPointerForDelegate(_MsgRelayHook);
            _InteropDevice.RegisterWinMsgCallback(fp);
        }

        private string GetInitPatchPath()
        {
            // The init patch file sits in the resource folder beside the executable.
            string exepath = Assembly.GetExecutingAssembly().Location;
            exepath = Path.GetDirectoryName(exepath);
            string fullpath = exepath + "\\" + Glob.Get().ResourceDirName + "\\" + Glob.Get().InitPatchSyxFileName;
            return fullpath;
        }

        /// LOAD or INSTALL LCIS RESOURCES
        ///<summary>
        /// Resource -> XML file containing GENRE and CATEGORY info for contruction of LCIS
        ///</summary>
        private string GetAppStaticsPath()
        {
            // The static genre/category file, likewise in the resource folder beside the
            // executable.
            string exepath = Assembly.GetExecutingAssembly().Location;
            exepath = Path.GetDirectoryName(exepath);
            string csvpath = exepath;
            {
                exepath = csvpath + "\\" + Glob.Get().ResourceDirName + "\\" + Glob.Get().XmlStaticsFilename;
            }
            return exepath;
        }

        /// LOAD or INSTALL DATA FILE
        private string GetAppDataPath()
        {
            // Returns the asset file path, creating the data folder and copying the default asset
            // file from the resource folder on first run; any failure shows a message and returns
            // null, which the SLDataManager constructor then receives.
            try
            {
                string dirname = Glob.Get().XmlAssetDirPath;
                // if there is no directory this is a first install - make it now
                if (!Directory.Exists(Glob.Get().XmlAssetDirPath))
                {
                    DirectoryInfo right = Directory.CreateDirectory(dirname);
                    if (!right.Exists)
                    {
                        MessageBox.Show("NovaLib: Failed to create App data folder");
                        return null;
                    }
                }

                // copy factory data in, if there is no file - we are assuming it is incomplete dir if if so
                // first execution copy er init files in
                if (!File.Exists(Glob.Get().XmlAssetFullPath))
                {
                    string appdir = Assembly.GetExecutingAssembly().Location;
                    appdir = Path.GetDirectoryName(appdir);
                    {
                        appdir = appdir + "\\" + Glob.Get().ResourceDirName + "\\" + Glob.Get().XmlAssetFilename;
                    }
                    // An existing asset file is never overwritten; File.Copy throws if the source
                    // is missing, which lands in the catch.
                    File.Copy(appdir, Glob.Get().XmlAssetFullPath);
                }
            }
            catch (Exception e)
            {
                string msg = "Failed to open asset file \n" + e.Message;
                MessageBox.Show(msg, "MiniNova Librarian error");
                return null;
            }
            return Glob.Get().XmlAssetFullPath;
        }
        private void SetProtectedIconsState(bool FlashIsProtected)
        {
            // Icons change only while hardware is connected: each device bank shows its locked
            // icon when flash is protected and its normal icon otherwise.
            if (_InteropDevice.IsConnectedToHardware())
            {
                IconTreeViewItem item;
                Glob.FolderIcons icon_type;
                foreach (AssetNode node in _LibDataset.DeviceBankNodes)
                {
                    item = _LibDataset.FindTreeViewItemByTag(node.Id);
                    icon_type = (FlashIsProtected == true) ? node.GetLockedIconType() : node.GetIconType();
                    /* make sure to test device is there */
                    if (item != null)
                    {
                        item.Icon = Glob.Get().GetFolderIcon(icon_type);
                    }
                }
            }
        }

        /// GREY out DEVICE ROOT ?!
        ///<summary>
        /// disable treeitem responsing to device NOT present, 
        /// grey from write protect, absent, or wrong device
        ///</summary>
        public void SetDeviceRootEnable()
        {
            // A disconnected device root is collapsed and disabled so its banks cannot be browsed
            // or edited; reconnection only re-enables it.
            AssetNode r = _LibDataset.DeviceRoot;
            if (r != null)
            {
                IconTreeViewItem item = _LibDataset.FindTreeViewItemByTag(r.Id);
                if (item != null)
                {
                    if (_InteropDevice.IsConnectedToHardware())
                    {
                        item.IsEnabled = true;
                    }
                    else
                    {
                        item.IsExpanded = false;
                        item.IsEnabled = false;
                    }
                }
            }
        }

        /// SYNCHRONISE ALL DEVICE PATCHES <=> ASSETS
        ///<summary>
        /// implicitly requests all patches be refreshed from the device memory
        /// where they are loaded (a slow-to-return operation)
        ///</summary>
        public void SyncWithDeviceBanks()
        {
            // Queues a synchronisation command that asks the device for its banks; results arrive
            // asynchronously as checksums and sysex.
            _CommandStack.ExecuteCommand(new ComSynchronise());
        }

        #region windows callbacks

        // STARTUP actions

        protected override void OnStartup(StartupEventArgs sae)
        {
            // Check if start-up in PatchUploader mode
            bool bSoftDebug = false;

            // /PatchUploader anywhere in the arguments switches to uploader mode and skips all
            // librarian setup; /SoftDebug shows the debug menu.
            foreach (string lStr in sae.Args)
            {
                if (lStr == "/PatchUploader")
                {
                    FU_StartupSequence(sae);
                    return;
                }
                else if (lStr == "/SoftDebug")
                {
                    bSoftDebug = true;
                }
            }



            // activate the debug menu if need be
            Window1 mainwin = MainWindow as Window1;
            mainwin.SetDebugMenuVisibility(bSoftDebug);

            // Start Librarian as usual
            mainwin.Visibility = System.Windows.Visibility.Visible;
            mainwin.Show();
            mainwin.SetDeviceConnectionStatus(DevConStat.Connecting);

            // setup _binding_ between data model and view
            ListBox lb = mainwin.FindName("LibraryListView") as ListView;

            // The list view is bound to an AssetList that the collection fills; the tree view is
            // populated from the asset tree further down.
            AssetList alist = new AssetList();
            lb.DataContext = alist;
            _LibDataset = new AssetCollection();
            _LibDataset.Assets = alist;
            _LibDataset.VisualList = (object)lb as ListView;
            _LibDataset.VisualTree = mainwin.FindName("LibraryTreeView") as TreeView;
            _LibDataset.CurrentAssetNode = null;
            _LibDataset.AssetTree = null;

            _LibDataset.MainWindow = mainwin;
            // we could also set _LibDataset.ContextType to be DeviceAsset or whatever,
            // but i think this also gets sorted out by the drop routines
            _LibDataset.ContextType = Glob.Get().XmlDeviceAssetAttribute;
            _LibDataset.ContextVal = "no";

            string aFileName, aCsvName;
            // Any failure building the data manager, including a QuitException, shuts down without
            // saving.
            try
            {
                aFileName = GetAppDataPath();
                aCsvName = GetAppStaticsPath();
                _SLDM = new SLDataManager(aCsvName, aFileName);
            }
            catch (QuitException)
            {
                _ForcedShutdown = true;
                Application.Current.Shutdown();
                return;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "MiniNova Librarian ", MessageBoxButton.OK);
                _ForcedShutdown = true;
                Application.Current.Shutdown();
                return;
            }


            // load start-up preferences file
            _SLDM.LoadPreferences();
            // Static data and the init patch are loaded before the asset tree is built and
            // displayed.
            _SLDM.LoadStaticData(CGenre.Get.LCIS, CCategory.Get.LCIS);
            CNullPatch.LoadFromFile(GetInitPatchPath());

            _LibDataset.AssetTree = _SLDM.CreateAssetTree();
            _LibDataset.PopulateTreeView();
            _LibDataset.FirstSelection();
            _InteropDevice = CInteropAccessor.Get();
            SynchronisationData.Reset(false);
            if (_InteropDevice != null)
            {
                // Each callback delegate is stored in a field before its function pointer is
                // handed to the driver, so it is not collected while the driver can call it.
                _DevNotifyHook = new DeviceNotifyDelegate(DeviceNotificationReceived);
                IntPtr fp = Marshal.GetFunctionPointerForDelegate(_DevNotifyHook);
                _InteropDevice.RegisterDeviceNotificationCallback(fp);

                _DevStatusHook = new DeviceStatusDelegate(DeviceStatusReceived);
                fp = Marshal.GetFunctionPointerForDelegate(_DevStatusHook);
                _InteropDevice.RegisterStatusChangedCallback(fp);

                _DevAssetReceivedHook       = new DeviceAssetReceivedDelegate(DeviceAssetReceived);
                _DevChecksumReceivedHook    = new DeviceChecksumReceivedDelegate(DeviceChecksumReceived);
                _DevProgChangedHook         = new DeviceProgChangedDelegate(DeviceProgChanged);
                _DevBankChangedHook         = new DeviceBankChangedDelegate(DeviceBankChanged);
                _DevInternalErrorHook       = new InteropInternalErrorDelegate(InteropError);
                fp = Marshal.GetFunctionPointerForDelegate(_DevAssetReceivedHook);
                _InteropDevice.RegisterAssetReceivedCallback(fp);
                fp = Marshal.GetFunctionPointerForDelegate(_DevChecksumReceivedHook);
                _InteropDevice.RegisterChecksumReceivedCallback(fp);
                fp = Marshal.GetFunctionPointerForDelegate(_DevProgChangedHook);
                _InteropDevice.RegisterProgChangedCallback(fp);
                fp = Marshal.GetFunctionPointerForDelegate(_DevBankChangedHook);
                _InteropDevice.RegisterBankChangedCallback(fp);
                fp = Marshal.GetFunctionPointerForDelegate(_DevInternalErrorHook);
                _InteropDevice.RegisterInternalErrorCallback(fp);
                RegisterMessageRelayHook();
            }

            // do this here because we need it to hook before our own display initialisation bits
            // to work
            mainwin.StartEventTimer();
            // The initial connection is read directly: a device present at startup is synced now
            // and DeviceAlreadyConnected is set, so a first arrival event reporting it does
            // nothing.
            SetDeviceRootEnable();
            mainwin.SetUpDownButtonEnable(false);
            if (_InteropDevice.IsConnectedToHardware())
            {
                SetProtectedIconsState(_InteropDevice.DeviceIsProtected());
                mainwin.SetDeviceConnectionStatus(DevConStat.Connected);
                SyncWithDeviceBanks();
                mainwin.SetGrabButtonEnable(true);
                mainwin.EnableBlankButton(true);
                _InteropDevice.RequestCurrentPatchSelection();
                DeviceAlreadyConnected = true; // did not call arrival event processing
            }
            else
            {
                ((Window1)MainWindow).SetDeviceConnectionStatus(DevConStat.Disconnected);
                // Without a device at startup, grab and blank buttons stay disabled until an
                // arrival event enables them.
                mainwin.SetGrabButtonEnable(false);
                mainwin.EnableBlankButton(false);
            }

            if (Glob.Get().AutosaveEnabled == true)
            {
                mainwin.StartAutosaveTimer();
            }

            /* tell the menu what the device state is now and what has already been set */
            mainwin.SetInitialMenuState();
        }

        /// <summary>
        /// Writes the library to the asset file on exit when enabled, unless shutdown was forced;
        /// write errors are shown in a message box, not rethrown.
        /// </summary>
        public void ShuttingDown()
        {
            if (Glob.Get().WriteFileOnExit == true)
            {
                if (_ForcedShutdown == false)
                {
                    try
                    {
                        _SLDM.SaveAssetTreeToXml(ref _LibDataset, Glob.Get().XmlAssetFullPath);
                    }
                    catch (Exception e)
                    {
                        string s = "Problem writing asset file at shutdown\n";
                        s += e.Message;
                        s += "\n";
                        MessageBox.Show(s);
                    }
                }
            }
        }

        #endregion   // callbacks

        #region clipboard data management -- needs more cleverness

        public bool PatchClipboardIsEmpty 
        { 
            get { return _LibDataset.PasteBuffer.IsEmpty; } 
        }
        
        // set to null if selection none
        // notice that copy type is only set when used in the UI
        // and that we don't actually do anything with it

        public void CopySelectedNode() // node-> clipboard:has side effect
        {
            // Stores a reference to the node, not a copy; paste works from whatever the node holds
            // at paste time.
            AssetNode node = _LibDataset.CurrentAssetNode;
            if (node != null)
            {
                _LibDataset.PasteBuffer.Node = node;
            }
        }

        public void CutSelectedNode()
        {
            AssetNode node = _LibDataset.CurrentAssetNode;
            // Cuts only nodes that may be both modified and deleted.
            if (node != null && node.CanModify && node.CanDelete)
            {
                _CommandStack.ExecuteCommand(new ComCutSelectedFolder(ref _LibDataset));
            }
        }

        public void RenameNode(AssetNode node, string name)
        {
            if (node.CanModify == true)
            {
                _CommandStack.ExecuteCommand(new ComRenameAssetNode(node, name, ref _LibDataset));
            }
        }

        public void RenameSelectedNode()
        {
            AssetNode node = _LibDataset.CurrentAssetNode;
            if (node.CanModify == true)
            {
                string itemtype = (node.Type == AssetType.Bank) ? "bank" : "folder";
                string prompt = string.Format("Please enter new name for {0} \"{1}\""
                                         , itemtype, node.Name);
                StringFromUser fu = new StringFromUser();
                // null means the user cancelled the prompt.
                string s = fu.Get(prompt, node.Name);
                if (s == null)
                {
                    return;
                }
                _CommandStack.ExecuteCommand(new ComRenameAssetNode(node, s, ref _LibDataset));
            }
        }

        public void DeleteSelectedNode()
        {
            AssetNode node = _LibDataset.CurrentAssetNode;
            // Only modifiable, deletable nodes; the user confirms before the undoable delete runs.
            if (node.CanModify && node.CanDelete)
            {
                string decision = "Are you sure you want to delete " +
                        ((node.Type == AssetType.Bank) ? "Bank " : "Folder ") +
                        node.Name + " and all its contents?";
                MessageBoxButton buttonset = MessageBoxButton.YesNo;
                string caption = "MiniNova Librarian - confirmation required";
                MessageBoxResult answer = MessageBox.Show(decision, caption, buttonset);
                if (answer == MessageBoxResult.Yes)
                {
                    _CommandStack.ExecuteCommand(new ComDeleteSelectedFolder(ref _LibDataset));
                }
            }
        }

        ///<summary>
        /// deletes the selected patches from the list
        ///</summary>
        public void DeleteSelectedPatches()  // from VisualList
        {
            if (_LibDataset.VisualList.SelectedItems.Count > 0)
            {
                // Remembers the first selected patch's Index before deletion; afterwards the row
                // above it, or row 0, becomes the selection. Example: Index 3 leaves row 2
                // selected.
                Patch item = _LibDataset.VisualList.SelectedItems[0] as Patch;
                int i = item.Index;
                if (_LibDataset.CanDeleteSelection() == true)
                {
                    if (_LibDataset.SelectionContainsDevicePatch())
                    {
                        if (COpCheck.CheckFlashWriteOperation("Delete patches",true) == false)
                        {
                            return;
                        }
                    }
                    _CommandStack.ExecuteCommand(new ComDeleteSelectedPatches(ref _LibDataset));
                    if (i > 0)
                    {
                        i--;
                    }
                    _LibDataset.VisualList.SelectedIndex = i;
                    Patch pnew = _LibDataset.VisualList.SelectedItem as Patch;
                    if (pnew != null)
                    {
                        _LibDataset.SetSelectedPatch(pnew);
                    }
                }
            }
        }

        /// CopySelectedPatches
        /// Used to copy a patch selection from one position to another
        /// selection for corner cases like copies to/from bank and folders
        public void CopySelectedPatches()
        {
            // Copy goes through the command stack like the other clipboard actions.
            _CommandStack.ExecuteCommand(new ComCopySelectedPatches(_LibDataset));
        }

        /// CutselectedPatches
        /// only cut if there is a selection and the node allows removal
        public void CutSelectedPatches()
        {
            AssetNode node = _LibDataset.CurrentAssetNode;
            if(_LibDataset.VisualList.SelectedItems.Count>0
              && node.CanRemoveContents)
            {
                _CommandStack.ExecuteCommand(new ComCutSelectedPatches(ref _LibDataset));
            }
        }

        // WARN on bank overflow after paste
        // inserts at the index defined by the selection,
        // if none is available use 0
        public void Paste(bool UseListIndex)
        {
            AssetNode dst = _LibDataset.CurrentAssetNode;
            
            // Insert position is 0 unless UseListIndex; a negative selection index is clamped to
            // 0.
            int index = !(UseListIndex) ? 0 : Math.Max(0, _LibDataset.GetFirstSelectedIndex());

            if (_LibDataset.PasteBuffer.Type == PasteData.PasteType.Patchlist)
            {
                if (dst is DeviceNode)
                {
                    if (COpCheck.CheckFlashWriteOperation("paste patch", true) == false)
                    {
                        return;
                    }
                }
                if (dst.CanAddContents == true)
                {
                    // Shallow copy so trimming for bank overflow leaves the paste buffer intact.
                    List<Patch> plist = DuplicatePatchlist(_LibDataset.PasteBuffer.Patches);
                    if (!BankOverflowCheck(dst, plist, index))
                    {
                        return;
                    }
                    _CommandStack.ExecuteCommand(new ComPastePatchlist(plist, index, ref _LibDataset));
                }
            }
            else
            {
                // Node paste contains patches - we need to cater for this !
                if (dst.CanAddSubfolder == true)
                {
                    // A copied node is pasted as a subfolder where allowed; otherwise, if the
                    // target only takes patches, the node's own patches (not its subfolders') are
                    // pasted into it.
                    _CommandStack.ExecuteCommand(new ComPasteNode(_LibDataset.PasteBuffer.Node, ref _LibDataset));
                }
                else if (dst.CanAddContents == true && _LibDataset.PasteBuffer.Node.Patches.Count > 0)
                {
                    List<Patch> plist = DuplicatePatchlist(_LibDataset.PasteBuffer.Node.Patches);
                    if (!BankOverflowCheck(dst, plist, index))
                    {
                        return;
                    }
                    _CommandStack.ExecuteCommand(new ComPastePatchlist(plist, index, ref _LibDataset));

                }
            }
        }

        // api for menus
        public void SendNullPatchToRam()
        {
            // Sends the init patch to device RAM through the same path as auditioning a patch.
            Patch p = CNullPatch.Get();
            ListenToPatch(ref p);
        }

        #endregion clipboard data management -- needs more cleverness

        #region external and accessor driven asset list management

        public AssetNode GetCurrentAssetSet()
        {
            return _LibDataset.CurrentAssetNode;
        }

        // callback from File read
        public void AddAssetToAssetList(AssetNode node, Patch src)
        {
            _LibDataset.AddAssetToAssetList(node, src);
        }

        public void InsertAssetInAssetList(int index, Patch patch)
        {
            _LibDataset.InsertAssetInAssetList(index, patch);
        }

        public void RemoveAssetFromAssetNode(AssetNode node, UInt32 id)
        {
            _LibDataset.RemovePatchFromAssetNode(node, id);
        }

        public AssetNode FindAssetByTag(UInt32 tag)
        {
            return _LibDataset.FindAssetNodeById(tag);
        }

        #endregion

        #region GUI callback handlers (treeselection, folder create)

        ///<summary>
        /// set the _TAG_ of the node whose folder is selected
        ///</summary>
        public void TreeSelectionChanged(UInt32 tag)
        {
            _LibDataset.TreeSelectionChanged(tag);
        }
        public void ListSelectionChanged()
        {
        }

        public bool CreateNewBank()
        {
            bool r = false;
            // Asks for a name; cancelling returns false and creates nothing, and a target that
            // cannot take subfolders shows a message. CreateNewFolder follows the same steps.
            if (_LibDataset.CurrentAssetNode.CanAddSubfolder == true)
            {
                StringFromUser cfu = new StringFromUser();
                string banktitle = cfu.Get("Enter name of new Bank", "NewBank");
                if (banktitle == null)
                {
                    r = false;
                }
                else
                {
                    _CommandStack.ExecuteCommand(new ComCreateFolder(banktitle
                                                                   , AssetType.Bank
                                                                   , ref _LibDataset));
                    r = true;
                }
            }
            else
            {
                MessageBox.Show("Can't add bank to selected item",
                                "MiniNova Librarian");
            }
            return r;
        }

        public bool CreateNewFolder()
        {
            bool r = false;
            if (_LibDataset.CurrentAssetNode.CanAddSubfolder == true)
            {
                StringFromUser cfu = new StringFromUser();
                string foldtitle = cfu.Get("Enter name of new folder", "NewFolder");
                if (foldtitle == null)
                {
                    r = false;
                }
                else
                {
                    _CommandStack.ExecuteCommand(new ComCreateFolder(foldtitle
                                                                   , AssetType.Folder
                                                                   , ref _LibDataset));
                    r = true;
                }
            }
            else
            {
                MessageBox.Show("Can't add folder to selected item",
                                "MiniNova Librarian");
            }
            return r;
        }

        // copy or move to destinationid from selectionID
        // _src_is_my_item_id_being_dropped_(at_source)
        // _tsel_is_target_drop_destination
        public static Boolean CanDropOnNode(AssetNode tsel, AssetNode srcNode, bool interactive)
        {
            // Allowed when the target can take new contents (device banks also need flash
            // permission); a node drop is refused when the target is the source node or any node
            // below it. srcNode null is the patch or file drop case and skips that test.
            Boolean r = false; // start out denying all ops

            if (tsel != null && tsel.CanModifyContents && tsel.CanAddContents)
            {
                if (tsel is DeviceNode)
                {
                    if (COpCheck.CheckFlashWriteOperation("drop", interactive) == false)
                    {
                        r = false;
                    }
                    else
                    {
                        r = true;
                    }
                }
                else
                {
                    r = true;
                }
            }

            if (srcNode != null) // its the v.common drop from file case.....
            {
                if (r == true)
                {
                    // tsel is non-null here because r can only be true after the null test above.
                    r = !(IsDstInSelf(srcNode, tsel.Id));
                }
            }
            return r;
        }

        public void DropPatchlistOnAssetNode(List<Patch> plist, UInt32 node_id)
        {
            // Patches dropped on a tree node are inserted at index 0; Control selects copy.
            AssetNode dst = FindAssetByTag(node_id);
            if (dst != null && CanDropOnNode(dst, null, true))
            {
                _CommandStack.ExecuteCommand(new ComDropPatches(ref plist, dst, ref _LibDataset, 0, Keyboard.Modifiers == ModifierKeys.Control));
            }
        }

        // checks whether the destination lies within the source subtree
        private static bool IsDstInSelf(AssetNode src, UInt32 dst_id)
        {
            // Depth-first walk over FirstChild/Sibling links; true as soon as any node in the
            // subtree has dst_id.
            if (src.Id == dst_id)
            {
                return true;
            }
            AssetNode pwalk = src.FirstChild;
            while (pwalk != null)
            {
                if (IsDstInSelf(pwalk, dst_id))
                {
                    return true;
                }
                pwalk = pwalk.Sibling;
            }
            return false;
        }

        public static void BuildPatchListFromNode(AssetNode node, List<Patch> plist)
        {
            // Pre-order: the node's own patches first, then each child subtree in sibling order.
            plist.AddRange(node.Patches);
            AssetNode pwalk = node.FirstChild;
            while (pwalk != null)
            {
                BuildPatchListFromNode(pwalk, plist);
                pwalk = pwalk.Sibling;
            }
        }

        // all banks have to be held in assets !
        public static bool CanMoveNodeOnNode(AssetNode dst, AssetNode src)
        {
            // Banks and device banks cannot take folders, so a node dropped on them gives up its
            // patches instead.
            return !(dst is BankNode || dst is DeviceNode);
        }

        public void DropNodeOnNode(AssetNode src, UInt32 dst_id)
        {
            AssetNode dst = FindAssetByTag(dst_id);
            if (CanDropOnNode(dst, src, true))
            {
                if (!CanMoveNodeOnNode(dst, src))
                {
                    if (dst is DeviceNode)
                    {
                        if (COpCheck.CheckFlashWriteOperation("drop on bank", true) == false)
                        {
                            return;
                        }
                    }

                    // Gathers every patch under the dropped node; when there are more than the
                    // target currently holds, the user is asked and only the first
                    // dst.Patches.Count are copied. Example: 40 patches onto a bank holding 32
                    // copies the first 32 when confirmed.
                    List<Patch> droplist = new List<Patch>();
                    BuildPatchListFromNode(src, droplist);
                    int nsave = droplist.Count;
                    bool doit = true;
                    if (droplist.Count > dst.Patches.Count)
                    {
                        if (dst is DeviceNode || dst is BankNode)
                        {
                            nsave = dst.Patches.Count;
                            StringBuilder cs = new StringBuilder();
                            cs.AppendFormat("More patches have been dropped than will fit on the bank"
                                        + ", the first {0} patches will be copied across"
                                        + ". Do you want to continue?"
                                        , nsave);
                            MessageBoxResult datwasanoption = MessageBox.Show(cs.ToString()
                                                                            , "Drop patches"
                                                                            , MessageBoxButton.YesNo);
                            switch (datwasanoption)
                            {
                                case MessageBoxResult.Yes:
                                    doit = true;
                                    break;
                                case MessageBoxResult.No:
                                    doit = false;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    if (doit)
                    {
                        // Wait cursor covers the synchronous copy command.
                        Mouse.OverrideCursor = Cursors.Wait;
                        _CommandStack.ExecuteCommand(new ComCopyMiscPatches(dst, droplist, 0, nsave, _LibDataset));
                        Mouse.OverrideCursor = null;
                    }
                    // done like this because we want to pass the patches on not duplicate the folder		
                }
                else
                {
                    // either copy or move a selection from a pos to another. the command does all that
                    // just need to choose for copy on ctrl pressed
                    if ((Keyboard.Modifiers == ModifierKeys.Control) || src.Type == AssetType.Bank)
                    {
                        // Control copies; a bank node is always copied, never moved.
                        _CommandStack.ExecuteCommand(new ComDropNodeCopy(ref src, ref _LibDataset, ref dst));
                    }
                    else
                    {
                        _CommandStack.ExecuteCommand(new ComDropNode(ref src, ref _LibDataset, ref dst));
                    }
                }
            }
        }

        public bool IsConnectedToDevice()
        {
            // False both when there is no interop device and when no hardware is attached.
            if (_InteropDevice != null)
            {
                if (_InteropDevice.IsConnectedToHardware())
                {
                    return true;
                }
            }
            return false;
        }

        public void CopySysexToMetadata()
        {
            // Updates the current node's metadata from its sysex and refreshes the views; the
            // reverse direction below does not refresh.
            _LibDataset.CurrentAssetNode.UpdateMetadataFromSysex();
            _LibDataset.Refresh();
        }
        public void CopyMetadataToSysex()
        {
            _LibDataset.CurrentAssetNode.UpdateSysexFromMetadata();
        }

        internal void RefreshAssets()
        {
            _LibDataset.Refresh();
        }
        #endregion  // GUI callback handlers (treeselection, folder create)

#region FlashUpload

        private void FU_StartupSequence(StartupEventArgs sae)
        {
            // Hide the main window
            Window1 mainwin = MainWindow as Window1;
            // Uploader mode hides the main window, shows its own window and never saves the asset
            // file on exit.
            mainwin.Visibility = System.Windows.Visibility.Hidden;

            // Init
            Glob.Init(true);
            // /LoopTest is recognised only as the second argument.
            if (sae.Args.Length > 1 && sae.Args[1] == "/LoopTest")
            {
                _FU_LOOP_TEST   = true;
            }

            // Per-bank and per-slot verification tables sized from the device geometry.
            _FU_BankChecks  = new int[Glob.Get().NumBanksPerDevice];
            _FU_Bits        = new CheckBits[Glob.Get().NumBanksPerDevice, Glob.Get().NumProgsPerBank];

            _FU_Window = new FUWindow();
            _FU_Window.Show();
            _FU_Window.FU_EnableProgressBar(false);
            // Set here so ShuttingDown skips the asset-file save in this mode.
            _ForcedShutdown = true;

            string aFileName, aCsvName;
            try
            {
                aFileName = GetAppDataPath();
                aCsvName = GetAppStaticsPath();
                _SLDM = new SLDataManager(aCsvName, aFileName);
            }
            catch (QuitException)
            {
                _ForcedShutdown = true;
                Application.Current.Shutdown();
                return;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "MiniNova Patch Loader", MessageBoxButton.OK);
                _ForcedShutdown = true;
                Application.Current.Shutdown();
                return;
            }

            _SLDM.LoadPreferences();
            _SLDM.LoadStaticData(CGenre.Get.LCIS, CCategory.Get.LCIS);
            CNullPatch.LoadFromFile(GetInitPatchPath());

            // A fresh collection without views; only its asset tree and device bank list are used
            // here.
            _LibDataset = new AssetCollection();
            _LibDataset.AssetTree = _SLDM.CreateAssetTree();

            // Now copy the contents of the factory patches to the device banks
            FU_CopyFactoryToDevice();

            ////////////////////////////////////////////////////
            _InteropDevice = CInteropAccessor.Get();

            {
                // Register callback - an OS message notificattion enqueueing operations 
                _DevNotifyHook = new DeviceNotifyDelegate(DeviceNotificationReceived);
                // This mode registers only the notify, status, asset and checksum callbacks;
                // bank/program changes and internal errors are not hooked.
                IntPtr fp = Marshal.GetFunctionPointerForDelegate(_DevNotifyHook);
                _InteropDevice.RegisterDeviceNotificationCallback(fp);
            }

            {
                // Register Callback - device status changes
                _DevStatusHook = new DeviceStatusDelegate(DeviceStatusReceived);
                IntPtr fp = Marshal.GetFunctionPointerForDelegate(_DevStatusHook);
                _InteropDevice.RegisterStatusChangedCallback(fp);
            }

            _DevAssetReceivedHook = new DeviceAssetReceivedDelegate(DeviceAssetReceived);    // func gets called for this
            _DevChecksumReceivedHook = new DeviceChecksumReceivedDelegate(DeviceChecksumReceived);    // func gets called for this

            {

                // main sysex(~patch) messages
                IntPtr fp = Marshal.GetFunctionPointerForDelegate(_DevAssetReceivedHook);
                _InteropDevice.RegisterAssetReceivedCallback(fp);
            }

            {
                // checksum
                IntPtr fp = Marshal.GetFunctionPointerForDelegate(_DevChecksumReceivedHook);
                _InteropDevice.RegisterChecksumReceivedCallback(fp);
            }



            // NoState as previous state differs from every real state, so each handler's
            // first-entry branch fires.
            _FU_PreviousState = FuState.NoState;
            _FU_State = FuState.Initialising;

            // Start the status timer
            _FU_DeviceConnected = _InteropDevice.IsConnectedToHardware();
            // Asking for status now lets the protection flag be filled in before the user presses
            // Go.
            if (_FU_DeviceConnected == true)
            {
                _InteropDevice.RequestDeviceStatus();
            }
            _FU_Window.FU_StartEventTimer();
        }

        private void FU_CheckNotifications() 
        {
            // Drains all queued notifications, then updates the status text only if connection or
            // protection changed; a departure marks the device protected so loading cannot
            // continue.
            bool old_connected = _FU_DeviceConnected;
            bool old_protected = _FU_DeviceProtected;

            while (_EventsFromDevice.Count > 0)
            {
                _DriverInterlock.WaitOne();
                DeviceEvent e = _EventsFromDevice.Dequeue();
                _DriverInterlock.ReleaseMutex();

                switch (e)
                {
                    case DeviceEvent.ArrivalDeparture:
                        _FU_DeviceConnected = _InteropDevice.IsConnectedToHardware();
                        if (_FU_DeviceConnected == true)
                        {
                            _FU_DeviceProtected = _InteropDevice.DeviceIsProtected();
                        }
                        else
                        {
                            _FU_DeviceProtected = true;
                        }
                        break;

                    case DeviceEvent.StatusChanged:
                        _FU_DeviceProtected = _InteropDevice.DeviceIsProtected();
                        break;

                    default:
                        break;
                }
            }

            if (old_connected != _FU_DeviceConnected ||
                old_protected != _FU_DeviceProtected)
            {
                if (_FU_DeviceConnected == false)
                {
                    _FU_Window.FU_SetStatusText("No device");
                }
                else if (_FU_DeviceProtected == false)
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
            // Resets the cursor, counters and all tables, and empties both data queues so stale
            // checksums from a previous run are not counted.
            _FU_CurrentLoadBank         = 0;
            _FU_NextLoadProg            = 0;
            _FU_PatchSentCount          = 0;

            for (int b = 0; b < Glob.Get().NumBanksPerDevice; b++)
            {
                _FU_BankChecks[b] = -1;
                for (int p = 0; p < Glob.Get().NumProgsPerBank; p++)
                {
                    _FU_Bits[b, p] = CheckBits.CLEAR;
                }
            }
            _FU_ChecksumsReceivedCount  = 0;
            _FU_ChecksumErrorCount      = 0;

            // Empty the queues
            _DriverInterlock.WaitOne();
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

        /// <summary>
        /// Button handlers only set flags; the state machine acts on them at its next tick.
        /// </summary>
        public void FU_GoButtonClicked()
        {
            _FU_GoButtonClicked = true;
        }
        public void FU_ExitButtonClicked()
        {
            _FU_ExitButtonClicked = true;
        }


        private FuState FU_DoInitialise()
        {
            // Exit requests shutdown; Go hides the start panel and moves to Start.
            if (_FU_ExitButtonClicked == true)
            {
                Shutdown();
            }
            if (_FU_GoButtonClicked == true)
            {
                _FU_Window.FU_HideStartPanel();
                return FuState.Start;
            }
            return FuState.Initialising;
        }
        private FuState FU_DoStart()
        {
            // Tables are reset on entry to Start from any other state.
            if (_FU_PreviousState != FuState.Start)
            {
                FU_InitStates();
            }
            _FU_DeviceConnected = _InteropDevice.IsConnectedToHardware();
            return FuState.Connect;
        }
        private FuState FU_DoConnect()
        {
            if (_FU_DeviceConnected == true)
            {
                return FuState.Unlock;
            }
            // Prompt shown once on entry; the state stays here until a device is connected.
            if (_FU_PreviousState != FuState.Connect)
            {
                _FU_Window.FU_SetActionText("  Please connect an MiniNova\n  to start a patch upload");
            }
            return FuState.Connect;
        }
        private FuState FU_DoUnlock()
        {
            if (_FU_DeviceConnected == false)
            {
                return FuState.DevAwol;
            }
            if (_FU_DeviceProtected == false)
            {
                return FuState.Load;
            }
            // Instructions are shown once on entry; the device status is re-requested every tick
            // so turning protection off is noticed.
            if (_FU_PreviousState != FuState.Unlock)
            {
                string s = "  Memory Protect is On" +
                            "\n" +
                            "\n  --> Patch upload can not proceed";
                _FU_Window.FU_SetActionText(s);
                s = " " +
                    "\n  To turn Memory Protect OFF, press the \"GLOBAL\" button on the" +
                    "\n  MiniNova hardware, and turn the knob to set \"Protect to \"Off\".";
                _FU_Window.FU_SetReportText(s);
                _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Red);
            }
            _InteropDevice.RequestDeviceStatus(); // Starts async response to Protect change event
            return FuState.Unlock;
        }

        private FuState FU_DoLoad()
        {
            // A disconnect or protection being switched on interrupts the load.
            if (_FU_DeviceConnected == false)
            {
                return FuState.DevAwol;
            }
            if (_FU_DeviceProtected == true)
            {
                return FuState.DevProt;
            }
            if (_FU_PreviousState != _FU_State)
            {
                string s = " Uploading patches to MiniNova...\n\n      DO NOT DISCONNECT";
                _FU_Window.FU_SetActionText(s);
                _FU_Window.FU_EnableProgressBar(true);
                _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Amber);

                // Ready 2 go
                s = " Info:";
                // In loop-test mode the report shows passes, runs and private memory with its
                // change and high-water mark; {0,04} and {1,05} pad with spaces to widths 4 and 5.
                if (_FU_LOOP_TEST == true)
                {
                    Process p = Process.GetCurrentProcess();
                    long curr = p.PrivateMemorySize64; // in bytes
                    long delta = curr - _FU_PreviousMemoryUsage;
                    s += string.Format("   \n\n  pass/test = {0,04}/{1,05}.\n   Memory usage = {2} [Delta={3} HWM={4}]"
                                        , _FU_PassCount, _FU_LoopCount, curr, delta, _FU_MaxMemoryUsage);
                    if (curr > _FU_MaxMemoryUsage)
                    {
                        _FU_MaxMemoryUsage = curr;
                    }
                    _FU_PreviousMemoryUsage = curr;
                }
                _FU_Window.FU_SetReportText(s);
                _FU_LoopCount++;
            }
            {
                // Progress shows the bank letter (bank 0 is A) and the program number about to be
                // sent.
                string state = string.Format(" --> {0}-{1}", "ABCD"[_FU_CurrentLoadBank], _FU_NextLoadProg);
                _FU_Window.FU_SetLoadText(state);
            }
            // One patch per tick; when all are sent the state moves to Verify.
            bool bMoreWork = FU_SendNextPatch();
            if (bMoreWork == true)
            {
                return FuState.Load;
            }
            _FU_Window.FU_SetLoadText("");
            return FuState.Verify;
        }
        private FuState FU_DoVerify()
        {
            if (_FU_DeviceConnected == false)
            {
                return FuState.DevAwol;
            }
            // The timeout clock starts on entry and is restarted by each checksum.
            if (_FU_PreviousState != _FU_State)
            {
                _FU_Window.FU_SetActionText("  Verifying....");
                _FU_VerifyTimeoutStartTime = DateTime.Now;
            }
            bool bMoreWork = FU_VerifyChecksum();
            if (bMoreWork == false)
            {
                // Success needs every check in FU_VerifySucceeded; any miss gives DoneFail.
                if (FU_VerifySucceeded() == true)
                {
                    return FuState.DoneGood;
                }
                else
                {
                    return FuState.DoneFail;
                }
            }
            DateTime curtime = DateTime.Now;
            TimeSpan ts = new TimeSpan(curtime.Ticks - _FU_VerifyTimeoutStartTime.Ticks);

            // Compares the Seconds part of the span since the last checksum with
            // SyncTimeoutSeconds.
            if (ts.Seconds > Glob.Get().SyncTimeoutSeconds)
            {
                return FuState.Timeout;
            }
            return FuState.Verify;
        }

        private FuState FU_DoneGood()
        {
            // Shown once on entry; the pass count grows once per successful run.
            if (_FU_PreviousState != _FU_State)
            {
                _FU_Window.FU_ClearStatus();
                string s = "  Patch upload successful\n\n";
                s +=       "   Connect another device to repeat the procedure\n";
                _FU_Window.FU_SetActionText(s);
                s = "Test report\n-----------\n\n";
                s += "  Checksums expected: ";
                s += _FU_PatchSentCount;
                s += "\n  Checksums received: ";
                s += _FU_ChecksumsReceivedCount;
                s += "\n  Errors: ";
                s += _FU_ChecksumErrorCount;
                s += "\n\n";
                _FU_Window.FU_SetReportText(s);
                _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Green);
                _FU_PassCount++;
            }
            return FuState.WaitNext;
        }
        /// <summary>
        /// Fail and timeout reports are built once on entry, then the state waits for the next
        /// device.
        /// </summary>
        private FuState FU_DoneFail()
        {
            if (_FU_PreviousState != _FU_State)
            {
                _FU_Window.FU_ClearStatus();
                string s = "  Upload Verify Failed\n\n";
                s +=       "  Connect another MiniNova to repeat the procedure\n\n";
                _FU_Window.FU_SetActionText(s);
                s = " Error report:\n------------------\n";
                s += FU_GetFailMessage("Verify Failed");
                _FU_Window.FU_SetReportText(s);
                _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Red);
            }
            return FuState.WaitNext;
        }
        /// <summary>
        /// Interruption states report and return to Start, which resets the tables for a fresh run.
        /// </summary>
        private FuState FU_DoDevAwol()
        {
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
        /// <summary>
        /// NoState has no work of its own and returns to Start.
        /// </summary>
        private FuState FU_DoNoState()
        {
            return FuState.Start;
        }
        private FuState FU_DoTimeout()
        {
            if (_FU_PreviousState != _FU_State)
            {
                _FU_Window.FU_ClearStatus();
                string s = "  Verify operation timed out\n\n";
                s +=       "  Connect another MiniNova to repeat the procedure\n\n";
                _FU_Window.FU_SetActionText(s);
                s = " Failure report:\n";
                s += FU_GetFailMessage("Timeout");
                _FU_Window.FU_SetReportText(s);
                _FU_Window.FU_SetFrameColourState(FUWindow.FrameColor.Red);
            }
            return FuState.WaitNext;
        }

        private FuState FU_DoWaitNext()
        {
            // Normal mode waits for the device to be unplugged before starting again.
            if (_FU_LOOP_TEST == false)
            {
                if (_FU_DeviceConnected == true)
                {
                    return FuState.WaitNext;
                }
                else
                {
                    return FuState.Start;
                }
            }
            // Loop-test mode records entry time on the first tick, then restarts once the Seconds
            // part of the elapsed span exceeds 5.
            if (_FU_PreviousState != FuState.WaitNext)
            {
                _FU_WaitEntryTime = DateTime.Now;
            }
            else
            {
                DateTime curtime = DateTime.Now;
                TimeSpan ts = new TimeSpan(curtime.Ticks - _FU_WaitEntryTime.Ticks);

                if (ts.Seconds > 5)
                {
                    return FuState.Start;
                }
            }
            return FuState.WaitNext;
        }

        public void FU_CheckEvents()
        {
            // Notifications are applied before the state handler, so each handler sees the latest
            // connection and protection flags.
            FU_CheckNotifications(); // updates protection & connection states
            FuState old_state = _FU_State;
            switch (_FU_State)
            {
                case FuState.Initialising:  _FU_State = FU_DoInitialise();  break;
                case FuState.Start:         _FU_State = FU_DoStart();       break;
                case FuState.Connect:       _FU_State = FU_DoConnect();     break;
                case FuState.Unlock:        _FU_State = FU_DoUnlock();      break;
                case FuState.Load:          _FU_State = FU_DoLoad();        break;
                case FuState.Verify:        _FU_State = FU_DoVerify();      break;

                case FuState.DoneGood:      _FU_State = FU_DoneGood();      break;
                case FuState.DoneFail:      _FU_State = FU_DoneFail();      break;

                case FuState.NoState:       _FU_State = FU_DoNoState();     break;

                case FuState.DevAwol:       _FU_State = FU_DoDevAwol();     break;
                case FuState.DevProt:       _FU_State = FU_DoDevProt();     break;
                case FuState.Timeout:       _FU_State = FU_DoTimeout();     break;

                case FuState.WaitNext:      _FU_State = FU_DoWaitNext();    break;
            }
            // Previous state becomes the state this tick started in, so a handler can tell its
            // first tick in a state from a repeat.
            _FU_PreviousState = old_state;

            if (_FU_State == FuState.Quit)
            {
                Shutdown();
            }
        }

        private bool FU_SendNextPatch()
        {
            bool bMoreWork = true;
            int bank = 0;
            int prog = 0;
            // Sends slots in bank-major order. Example with 2 banks of 3: (0,0), (0,1), (0,2),
            // (1,0), (1,1), (1,2), then false. Moving to a new bank sends its program 0 at once
            // and sets the next program to 1.
            if (_FU_NextLoadProg < Glob.Get().NumProgsPerBank)
            {
                prog = _FU_NextLoadProg++;
                bank = _FU_CurrentLoadBank;
            }
            else if (_FU_CurrentLoadBank < Glob.Get().NumBanksPerDevice - 1)
            {
                prog = 0;
                _FU_NextLoadProg = 1;
                bank = ++_FU_CurrentLoadBank;
            }
            else
            {
                bMoreWork = false;
            }
            if (bMoreWork == true)
            {
                // Marks the slot SENT before sending so a checksum for it can later be matched.
                AssetNode node = _LibDataset.DeviceBankNodes[bank];
                Patch op = node.Patches[prog];
                _FU_Bits[bank, prog] = CheckBits.SENT;

                _InteropDevice.SendSysexToDevice(op.RawPatch);
                _FU_PatchSentCount++;
            }
            return bMoreWork;
        }
        private bool FU_VerifyChecksum()
        {
            bool bMoreWork = true;
            // Processes all queued checksums; each refreshes the timeout clock. Returns false once
            // the received count reaches the sent count, true otherwise, including when nothing
            // arrived.
            while (_ChecksumsFromDevice.Count > 0)
            {
                _DriverInterlock.WaitOne();
                ChecksumStruct cs = _ChecksumsFromDevice.Dequeue();
                _DriverInterlock.ReleaseMutex();

                _FU_ChecksumsReceivedCount++;
                _FU_VerifyTimeoutStartTime = DateTime.Now;

                // Device banks are 1-based, the tables zero-based.
                int b = cs.Bank - 1;
                int p = cs.Prog;
                CheckBits prev = _FU_Bits[b, p];
                uint pc = _LibDataset.CalcChecksum(b, p, false, _InteropDevice);
                if (pc != cs.Sum)
                {
                    _FU_ChecksumErrorCount++;
                    // Flags are OR-ed, so a repeated checksum for the same slot can leave it
                    // holding both OK and FAIL.
                    _FU_Bits[b, p] |= CheckBits.FAIL;
                }
                else
                {
                    _FU_Bits[b, p] |= CheckBits.OK;
                }
                // Records the highest program acknowledged per bank.
                if (cs.Prog > _FU_BankChecks[cs.Bank - 1])
                {
                    _FU_BankChecks[cs.Bank - 1] = cs.Prog;
                }

                if (_FU_ChecksumsReceivedCount >= _FU_PatchSentCount)
                {
                    bMoreWork = false;
                }
            }
            return bMoreWork;
        }
        private bool FU_VerifySucceeded()
        {
            // Fails on any checksum error, on a count mismatch, on a bank whose highest
            // acknowledged program is not the last one, or on any slot that is not exactly
            // SENT|OK.
            bool bSuccess = true;
            if (_FU_ChecksumErrorCount != 0 ||
                _FU_PatchSentCount != _FU_ChecksumsReceivedCount)
            {
                bSuccess = false;
            }
            for (int b = 0; b < Glob.Get().NumBanksPerDevice; b++)
            {
                if (_FU_BankChecks[b] != (Glob.Get().NumProgsPerBank - 1))
                {
                    bSuccess = false;
                }
                for (int p = 0; p < Glob.Get().NumProgsPerBank; p++)
                {
                    if (_FU_Bits[b, p] != (CheckBits.OK | CheckBits.SENT))
                    {
                        bSuccess = false;
                    }
                }
            }

            return bSuccess;
        }

        private string FU_GetFailMessage(string reason)
        {
            StringBuilder s = new StringBuilder();

            // The report lists counts, then one line per slot that did not verify: mismatch for
            // FAIL|SENT, not received for SENT alone; other combinations get the slot prefix only.
            s.Append(string.Format("Patch Upload Failed [{0}]\n------------------------\n\n", reason));
            s.Append(string.Format("        Patches sent: {0}\n", _FU_PatchSentCount));
            s.Append(string.Format("  Checksums received: {0}\n", _FU_ChecksumsReceivedCount));
            s.Append(string.Format("     Checksum errors: {0}\n\n", _FU_ChecksumErrorCount));

            s.Append(" Specific errors\n ------------------\n");
            for (int b = 0; b < Glob.Get().NumBanksPerDevice; b++)
            {
                for (int p = 0; p < Glob.Get().NumProgsPerBank; p++)
                {
                    CheckBits state = _FU_Bits[b, p];
                    if (state != (CheckBits.OK | CheckBits.SENT))
                    {
                        // {1,03} right-aligns the program number to width 3 with spaces; bank 0 is
                        // shown as A.
                        string err = string.Format("   patch {0}-{1,03}: ", "ABCD"[b], p);
                        if (state == (CheckBits.FAIL | CheckBits.SENT))
                        {
                            err += " checksum mismatch\n";
                        }
                        if (state == CheckBits.SENT)
                        {
                            err += " checksum not received\n";
                        }
                        s.Append(err);
                    }
                }
            }
            return s.ToString();
        }

        // Return the number of patches padded
        private int FU_CopyFactoryToDevice()
        {
            // Get the factory banks
            List<AssetNode> FactoryBankNodes = new List<AssetNode>();
            int pc = 0;
            // Takes the children of the first FactoryNode found, each padded with null patches and
            // truncated to bank size before being listed.
            foreach (AssetNode node in _LibDataset.AssetTree)
            {
                if (node is FactoryNode)
                {
                    AssetNode pwalk = node.FirstChild;
                    while (pwalk != null)
                    {
                        _LibDataset.PadBankWithNullPatches(pwalk);
                        _LibDataset.TruncateToMaxBankSize(pwalk);
                        FactoryBankNodes.Add(pwalk);
                        pwalk = pwalk.Sibling;
                        pc++;
                    }
                    break;
                }
            }
            // Find device banks as a direct list
            foreach (AssetNode node in _LibDataset.AssetTree)
            {
                // Device banks are collected into DeviceBankNodes, which FU_SendNextPatch indexes
                // by bank.
                if (node is DeviceNode)
                {
                    _LibDataset.DeviceBankNodes.Add((DeviceNode)node);
                }
            }

            // Check we have a consistent arrangement
            if (_LibDataset.DeviceBankNodes.Count != Glob.Get().NumBanksPerDevice ||
                FactoryBankNodes.Count != Glob.Get().NumBanksPerDevice)
            {
                // Both lists must have exactly NumBanksPerDevice entries; otherwise uploader
                // startup throws.
                throw new Exception("internal data setup error");
            }

            // Copy the factory contents to the device banks
            for (int b = 0; b < Glob.Get().NumBanksPerDevice; b++)
            {
                // Device bank b receives the very Patch objects of factory bank b, not copies,
                // each rewritten with bank b+1 and its program position.
                _LibDataset.DeviceBankNodes[b].Patches.Clear();
                // copy the patches over from the factory collection,
                // first setting the bank and prog numbers in their sysex
                int prog = 0;
                foreach (Patch p in FactoryBankNodes[b].Patches)
                {
                    p.SetActualBanknoAndPrognoInSysex(b + 1, prog);
                    prog++;
                    _LibDataset.DeviceBankNodes[b].Patches.Add(p);
                }
                pc++;
            }

            return pc;
        }

        private void FU_PatchCompare(Patch p1, Patch p2)
        {
            int n1 = p1.RawPatch.Length;
            int n2 = p2.RawPatch.Length;
            if (n1 != n2)
            {
                n1 = Math.Min(n1, n2);
            }
            for (int i = 0; i < n1; i++)
            {
                byte c1 = p1.RawPatch[i];
                byte c2 = p2.RawPatch[i];
            }
        }

#endregion FlashUpload
		
        /// <summary>
        /// True when called on the application's dispatcher thread.
        /// </summary>
        public static bool OnGUIThread()
        {
            return Application.Current.Dispatcher.CheckAccess();
        }

        // duplicate a list of patches, shallow copy
        public static List<Patch> DuplicatePatchlist(List<Patch> plist)
        {
            // Shallow: the new list holds the same Patch objects, so trimming it leaves the source
            // list alone but edits to a patch show in both.
            List<Patch> dupel_list = new List<Patch>();
            foreach (Patch p in plist)
            {
                dupel_list.Add(p);
            }
            return dupel_list;
        }

        /// <summary>
        /// Replaces each character found in bothers with the replacement string; 'a/b:c' with
        /// bothers '/:' and replacement '%' gives 'a%b%c'.
        /// </summary>
        public static string ReplaceBothersInString(string src, string bothers, string replacement)
        {
            StringBuilder dst = new StringBuilder();
            foreach (char c in src)
            {
                if (bothers.IndexOf(c) >= 0)
                {
                    dst.Append(replacement);
                }
                else
                {
                    dst.Append(c);
                }
            }
            return dst.ToString();
        }

        public static void SwapVar<T>(ref T lhs, ref T rhs)
        {
            T temp = lhs;
            lhs = rhs;
            rhs = temp;
        }

        #endregion methods
    }
}
