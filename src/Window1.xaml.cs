/*
 * Main window of a patch librarian. Ribbon, menu, keyboard and mouse actions are passed to the App
 * object held in _ControlApp, which owns the library data, the clipboard, undo and device
 * communication. The tree of asset nodes (folders, banks and device banks) selects what the list
 * view shows. The list view shows patches and offers in-place renaming, genre and category menus,
 * sorting, filtering and drag and drop. Three edit flags feed _EditInProgress, which holds back
 * shortcuts, hover highlights and drags so that only one edit runs at a time. DispatcherTimers
 * poll the driver, run autosave and hold the busy indicator, and a window hook takes commands from
 * a plugin window; most data-changing actions are refused while ComThreadActive is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics;
using System.ComponentModel;
using Odyssey.Controls;
using Odyssey.Controls.Classes;
using std.Library;


namespace WinLibrarian
{
	public partial class Window1 : System.Windows.Window
	{
		/// <summary>
		/// Returns at once without using its arguments; the plugin commands this window acts on
		/// arrive through the WndProc hook instead.
		/// </summary>
		public void MessageRelay(uint msg, uint wParam, uint lParam)
		{
			return;
		}
		// object fields
		private App _ControlApp;
		private bool _drag_in_progress;
		/// <summary>
		/// True only while the blocking DoDragDrop call started from the list view runs; gen/cat
		/// menus, name-edit clicks and hover highlights check it so that a drag is not taken for a
		/// click.
		/// </summary>
		private bool _DragInProgress
		{
			get { return _drag_in_progress; }
			set {_drag_in_progress = value;}
		}
		/// <summary>
		/// Null when autosave is off or stopped; StartAutosaveTimer builds a fresh one each time.
		/// </summary>
		private DispatcherTimer _AutosaveTimer = null;
		private DispatcherTimer _EventTimer = null;
		/// <summary>
		/// Hold-on timer for the busy indicator; it is created once and later restarted by
		/// CreateBusyIndicator.
		/// </summary>
		private DispatcherTimer _BusyTimer = null;
		private ProgressBar _StatusProgressBar = null;
		/// <summary>
		/// Each new busy request sets this flag, and the next tick then only clears it, so the
		/// indicator stays up for at least one more interval instead of being removed.
		/// </summary>
		private bool _BusyTimerRefreshing = false;
		/// <summary>
		/// The latest suspend timer for the up and down buttons; each SuspendUpDownButtons call
		/// replaces it.
		/// </summary>
		private ButtonSuspendTimer ButSuspendTimer;
		private bool _debug_menu_visibility = false;
		/// <summary>
		/// Tree item last hovered during a drag, paired with the time the hover began;
		/// TreeView_PreviewDragOver expands the item after HoverExpandMilliseconds over the same
		/// item.
		/// </summary>
		private IconTreeViewItem _LastTreeHoverTarget = null;
		private DateTime _LastTreeHoverTime;
		/// <summary>
		/// State of the open genre/category menu: which list it shows, the text block it is
		/// attached to and the patch the choice applies to. CancelGenCatContextMenu resets the kind
		/// and the block, and the next open overwrites the patch.
		/// </summary>
		private CGenCat.GenCat _PopupGenCat = CGenCat.GenCat.Neither;
		private TextBlock _PopupTextBlock = null;
		private Patch _PopupTargetPatch = null;
		/// <summary>
		/// In-place name edit state: the TextBox and TextBlock swapped by StartTextEditing, the
		/// patch being renamed and the list index selected before the edit, which CancelTextEditing
		/// restores.
		/// </summary>
		private TextBox _EditTextBox = null;
		private TextBlock _StaticTextBlock = null;
		private Patch _EditPatch = null;
		private int _EditSelectedIndex = -1;
		/// <summary>
		/// Cleared by ResetLibraryListMenuOps before each list context-menu copy or cut.
		/// </summary>
		private List<Patch> _SharedCopyList = new List<Patch>();
		/// <summary>
		/// Backing flags for the three edit modes; _EditInProgress is true when any of them is set.
		/// </summary>
		private bool _gencat_edit_in_progress = false;
		private bool _text_edit_in_progress = false;
		private bool _tree_edit_in_progress = false;
		/// <summary>
		/// Time of the last press on a name cell. MaxValue makes the next delta negative, so that
		/// press cannot count as the second click of a rename.
		/// </summary>
		private DateTime _ClickTime = DateTime.MaxValue;
		/// <summary>
		/// Name block that took the previous press; a rename needs two presses on the same block.
		/// </summary>
		private TextBlock _LastClicked = null;
		/// <summary>
		/// Column currently sorted, whether sorting is locked to the index column, and the arrow
		/// adorner drawn on the sorted header.
		/// </summary>
		private GridViewColumnHeader _CurrentLibrarySortColumn = null;
		private bool SortColumnIsLocked = false;
		private SortAdorner _CurrentLibrarySortAdorner = null;
		/// <summary>
		/// Mark on the row of the patch the synth is playing; SetActivePatchAdorner replaces it.
		/// </summary>
		private SyncedPatchAdorner _CurrentKeyboardAdorner = null;
		/// <summary>
		/// Insertion line or overwrite box shown while dragging over the list;
		/// RemoveListViewDragAdorner takes it off.
		/// </summary>
		Adorner _ListViewAdorner = null;
		/// <summary>
		/// Asset set a list drag started from, or null. GetListDropStyle draws no marker when it is
		/// null, so drags from outside the list get no insertion or overwrite mark.
		/// </summary>
		AssetNode _ListViewDragSourceFolder = null;
		/// <summary>
		/// Last effect chosen by SetDragEffect; it is set back to None when a list drag starts.
		/// </summary>
		DragDropEffects _ListDragCurrentFX = DragDropEffects.None;
		/// <summary>
		/// Narrowest width a list column may be dragged to; Thumb_DragDelta snaps narrower columns
		/// back to it.
		/// </summary>
		const int _MinColumnWidth = 80;
		/// <summary>
		/// Counts SetDragEffect calls.
		/// </summary>
		private int fxCount;
		/// <summary>
		/// Filter text and the patch fields it is matched against; ListFilterPredicate reads all
		/// five.
		/// </summary>
		string _CurrentFilterString = "";
		bool _FilterWithName = true;
		bool _FilterWithGenre = true;
		bool _FilterWithCategory = true;
		bool _FilterWithLocation = true;
		/// <summary>
		/// A click sets this and the pointer leaving an item clears it; LibraryListMenu_Closed runs
		/// the action for whatever item it holds when the menu closes.
		/// </summary>
		MenuItem _CurrentLibraryTreeMenuItem = null;
		/// <summary>
		/// True while the tree context menu is open; TreeView_MouseMove starts no drag meanwhile.
		/// </summary>
		bool _LibraryTreeMenuVisible = false;
		/// <summary>
		/// Assigned to TreeEditCallback in OnSourceInitialized.
		/// </summary>
		public IconTreeViewItem.TreeEditEventDelegate _TreeEditEventCallback = null;
		/// <summary>
		/// Tree item whose name is being edited, or null when no tree edit is open.
		/// </summary>
		private IconTreeViewItem _current_tree_edit_item = null;
		/// <summary>
		/// Tree item under the pointer at the last press in the tree, or null; it is the source of
		/// a tree drag.
		/// </summary>
		private IconTreeViewItem _TreeViewDragStartItem;
		/// <summary>
		/// The context menus are built once, after InitializeComponent has created the named menus.
		/// The StatusChanged hook puts the active-patch mark back whenever the list rows are
		/// generated again.
		/// </summary>
		public Window1(ref App app)
		{
			_ControlApp = app;
			InitializeComponent();
			CreateLibraryListContextMenu();
			CreateLibraryTreeContextMenu();
			LibraryListView.ItemContainerGenerator.StatusChanged += new EventHandler(LibraryListRowsGenerated);
		}


		/// <summary>
		/// The list's rows are made again on each refresh, folder change and scroll, so the mark
		/// of the patch the synth is playing is put back on its row each time.
		/// </summary>
		private void LibraryListRowsGenerated(object sender, EventArgs e)
		{
			// Row containers exist only once generation has finished; at earlier statuses there
			// would be no row to mark.
			if (LibraryListView.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
				return;
			// Only the first active patch in view order is marked; when none is shown, null takes
			// any existing mark away.
			Patch active = null;
			foreach (Patch p in LibraryListView.Items)
			{
				if (p.IsActivePatch)
				{
					active = p;
					break;
				}
			}
			SetActivePatchAdorner(active);
		}


		private void BusyTimerTick(object obj, EventArgs e)
		{
			// the whole point of this timer procedure is to implement a hold-on time so the busy
			// sign does flicker on and off impossibly fast
			if (_BusyTimerRefreshing)
			{
				_BusyTimerRefreshing = false;
				return;
			}
			// No busy request came since the last tick: the timer stops, the progress bar leaves
			// the status bar and the text drops Busy. The Tag keeps its stored flags, so only the
			// shown text changes.
			_BusyTimer.Stop();
			if (_StatusProgressBar != null)
			{
				StatusBar sb = FindName("LibrarianStatusBar") as StatusBar;
				sb.Items.Remove(_StatusProgressBar);
				_StatusProgressBar = null;
			}
			// The Tag must already hold a DevConStat set by SetDeviceConnectionStatus; unboxing a
			// null Tag to the enum throws.
			DevConStat stat = (DevConStat)DevStatusDisplay.Tag;
			stat = stat & ~DevConStat.Busy;
			DevStatusDisplay.Content = GetDevConText(stat);
		}


		/// <summary>
		/// Starts or extends the busy display. If a timer exists it is started again with the
		/// refreshing flag set, so its next tick is skipped; the first call creates a one-second
		/// timer. The indeterminate progress bar is added only when none is showing, so repeated
		/// calls never stack bars.
		/// </summary>
		private void CreateBusyIndicator()
		{
			if (_BusyTimer != null)
			{
				_BusyTimerRefreshing = true;
				_BusyTimer.Start();
			}
			else
			{
				_BusyTimer = new DispatcherTimer();
				_BusyTimer.IsEnabled = false;
				_BusyTimer.Interval = TimeSpan.FromMilliseconds(1000);
				_BusyTimer.Tick += new EventHandler(BusyTimerTick);
				_BusyTimer.IsEnabled = true;
			}
			if (_StatusProgressBar == null)
			{
				StatusBar sb = FindName("LibrarianStatusBar") as StatusBar;

				ProgressBar pb = new ProgressBar();
				pb.IsIndeterminate = true;
				pb.Orientation = Orientation.Horizontal;
				pb.Width = 200;
				pb.Height = 20;
				_StatusProgressBar = pb;
				sb.Items.Add(pb);
			}
		}


		/// <summary>
		/// Only the first matching state counts: Connecting beats Connected, which beats
		/// Disconnected; Protected and Busy are appended. Example: Connected|Busy gives
		/// "Connected:Busy", and Connecting|Protected gives "Synchronising  (Protected)" with two
		/// spaces. No state flag gives an empty base.
		/// </summary>
		private String GetDevConText(DevConStat stat)
		{
			string cstr = "";
			if ((stat & DevConStat.Connecting) != 0)
			{
				cstr = "Synchronising ";
			}
			else if ((stat & DevConStat.Connected) != 0)
			{
				cstr = "Connected";
			}
			else if ((stat & DevConStat.Disconnected) != 0)
			{
				cstr = "Disconnected";
			}
			if ((stat & DevConStat.Protected) != 0)
			{
				cstr = cstr + " (Protected)";
			}
			if ((stat & DevConStat.Busy) != 0)
			{
				cstr = cstr + ":Busy";
			}
			return cstr;
		}


		/// <summary>
		/// The raw flags are stored in the Tag so that SetDevConBusy and BusyTimerTick can rebuild
		/// the text later.
		/// </summary>
		public void SetDeviceConnectionStatus(DevConStat status)
		{
			string ctx = GetDevConText(status);

			if ((status & DevConStat.Busy) != 0)
			{
				CreateBusyIndicator();
			}

			DevStatusDisplay.Tag = status;
			DevStatusDisplay.Content = ctx;
			// Any status that has Disconnected, or lacks Connected, hides the current patch label,
			// so Connecting on its own also hides it.
			if (((status & DevConStat.Disconnected) != 0) || (status & DevConStat.Connected) == 0)
			{
				UpdatePatchSelection(-1, -1);
			}
		}


		/// <summary>
		/// Adds Busy to the shown text only and leaves the Tag unchanged, so BusyTimerTick later
		/// rebuilds the text from the stored flags without Busy.
		/// </summary>
		public void SetDevConBusy()
		{
			DevConStat stat = (DevConStat)DevStatusDisplay.Tag;
			stat = stat | DevConStat.Busy;
			DevStatusDisplay.Content = GetDevConText(stat);
			CreateBusyIndicator();
		}


		/// <summary>
		/// Banks 1 to 4 pick the letters A to D by indexing into the string, and the program is
		/// padded to three digits. Example: bank 2, prog 7 shows "  -  Current  Patch: B007". A
		/// negative bank or prog, or a bank above 4, hides the label; SetDeviceConnectionStatus
		/// passes -1, -1 to hide it.
		/// </summary>
		public void UpdatePatchSelection(int bank, int prog)
		{
			if ( (bank<0) || (bank > 4) || (prog<0) )
			{
				CurrentSelectedPatch.Visibility = Visibility.Hidden;
			}
			else
			{
				string s = "  -  Current  Patch: " + "xABCD"[bank].ToString();
				s += prog.ToString("000");
				CurrentSelectedPatch.Content = s;
				CurrentSelectedPatch.Visibility = Visibility.Visible;
			}
		}


		/// <summary>
		/// The HwndSource exists only after the native window has been created, so the message hook
		/// can only be added here, not in the constructor.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
			_TreeEditEventCallback = TreeEditCallback;
			source.AddHook(WndProc);
		}


		/// <summary>
		/// Works once the window has a native source, that is after OnSourceInitialized.
		/// </summary>
		public IntPtr GetWindowHandle()
		{
			HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
			return source.Handle;
		}


		/// <summary>
		/// Handles one private message number from a plugin window. wParam selects a command: step
		/// down, step up, bring this window forward, or ask the device for its current patch.
		/// Unknown commands are logged, and every message of that number is marked handled. All
		/// other messages pass through with a zero result.
		/// </summary>
		protected IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// plugin window messaging
			if (msg == 0x4E76)
			{
				switch (wParam.ToInt32())
				{
				case 0x4E6C446E:
					SoftDownButton();
					break;
				case 0x4E6C5570:
					SoftUpButton();
					break;
				case 0x4E6C5368:
					// Setting and clearing Topmost raises the window above others without leaving
					// it pinned there; Normal restores a minimised window.
					Topmost = true;
					Activate();
					WindowState = WindowState.Normal;
					Topmost = false;
					break;
				case 0x4E6C4772:
					_ControlApp.RequestCurrentPatchFromDevice();
					break;
				default:
					Console.WriteLine ("ULib: got plug msg: unk");
					break;
				}			
				handled = true;
			}
			return (IntPtr)0;
		}


		/// <summary>
		/// Closing is refused while the communication thread runs, so the user has to close again
		/// once it ends; otherwise the app is told it is shutting down.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (_ControlApp.ComThreadActive)
			{
				e.Cancel = true;
				return;
			}
			_ControlApp.ShuttingDown();
		}


		public void SetInitialMenuState()
		{
			UpdateMenuStates();
		}


		/// <summary>
		/// Buttons that change data also need the comms thread to be idle, while Copy only needs
		/// something to copy, so copying stays available during a transfer. A tooltip is rewritten
		/// only when its button is enabled, so a disabled undo or redo button keeps its last text.
		/// The method ends by recomputing the up, down and grab buttons.
		/// </summary>
		private void UpdateMenuStates()
		{
			bool comms_idle = !_ControlApp.ComThreadActive;
			UndoRibbonButton.IsEnabled = comms_idle && _ControlApp.CanUndo;
			if (UndoRibbonButton.IsEnabled)
			{
				UndoRibbonButton.ToolTip = "Undo " + _ControlApp.NextUndoString;
			}
			RedoRibbonButton.IsEnabled = comms_idle && _ControlApp.CanRedo;
			if (RedoRibbonButton.IsEnabled)
			{
				RedoRibbonButton.ToolTip = "Redo " + _ControlApp.NextRedoString;
			}
			CutRibbonButton.IsEnabled = comms_idle && _ControlApp.CanCopySelection();
			PasteRibbonButton.IsEnabled = comms_idle && _ControlApp.CanPasteSelection();
			CopyRibbonButton.IsEnabled = _ControlApp.CanCopySelection();
			DeleteRibbonButton.IsEnabled = comms_idle && _ControlApp.CanDeleteSelection();
			blankButton.IsEnabled = comms_idle;
			UpdateUpDownGrabButtonState();
		}


		private void MenuUndo_Click(object sender, RoutedEventArgs e)
		{
			_ControlApp.InvokeUndo();
		}


		private void MenuRedo_Click(object sender, RoutedEventArgs e)
		{
			_ControlApp.InvokeRedo();
		}


		/// <summary>
		/// Copies from whichever of the list or tree has keyboard focus; with focus elsewhere it
		/// returns before the menu states are refreshed.
		/// </summary>
		private void MenuCopy_Click(object sender, RoutedEventArgs e)
		{
			FindFocusContainer();
			if (ListViewHasFocus())
			{
				_ControlApp.CopySelectedPatches();
			}
			else if (TreeViewHasFocus())
			{
				_ControlApp.CopySelectedNode();
			}
			else
			{
				return;
			}
			UpdateMenuStates();
		}


		/// <summary>
		/// Passes whether the list has focus, so the app can tell a paste into the list from one
		/// into the tree.
		/// </summary>
		private void MenuPaste_Click(object sender, RoutedEventArgs e)
		{
			_ControlApp.Paste(ListViewHasFocus());
		}


		/// <summary>
		/// Cuts from the focused list or tree; with neither focused nothing happens and menu states
		/// are left as they are.
		/// </summary>
		private void MenuCut_Click(object sender, RoutedEventArgs e)
		{
			if (ListViewHasFocus())
			{
				_ControlApp.CutSelectedPatches();
			}
			else if (TreeViewHasFocus())
			{
				_ControlApp.CutSelectedNode();
			}
			else
			{
				return;
			}
			UpdateMenuStates();
		}


		/// <summary>
		/// Deletes from whichever of the list or tree has focus and does nothing otherwise.
		/// </summary>
		private void MenuDelete_Click(object sender, RoutedEventArgs e)
		{
			if (ListViewHasFocus())
			{
				_ControlApp.DeleteSelectedPatches();
			}
			else if (TreeViewHasFocus())
			{
				_ControlApp.DeleteSelectedNode();
			}
		}


		/// <summary>
		/// Opens the help address from the global settings with the shell's default handler.
		/// </summary>
		private void MenuOnlineHelp_Click(object sender, RoutedEventArgs e)
		{
			Process.Start(Glob.Get().OnlineHelpUrl);
		}


		/// <summary>
		/// Shows the version text built by the interop layer in an information box.
		/// </summary>
		private void MenuAbout_Click(object sender, RoutedEventArgs e)
		{
			string aboutString = CInteropAccessor.Get().GenerateAboutString();
			string title = "About MiniNova Librarian";
			MessageBoxButton but = MessageBoxButton.OK;
			MessageBoxImage img = MessageBoxImage.Information;
			MessageBox.Show(aboutString, title, but, img);
		}


		/// <summary>
		/// Opens a fixed download page with the shell's default handler.
		/// </summary>
		private void MenuCheckForUpdates_Click(object sender, RoutedEventArgs e)
		{
			var urlLocation = "http://www.synthvendor.example/uk/support/downloads/";
			Process.Start(urlLocation);
		}


		private void MenuExit_Click(object sender, RoutedEventArgs e)
		{
			_ControlApp.Shutdown();
		}


		private void MenuAddFolder_Click(object sender, RoutedEventArgs e)
		{
			_ControlApp.CreateNewFolder();
		}


		private void MenuAddBank_Click(object sender, RoutedEventArgs e)
		{
			_ControlApp.CreateNewBank();
		}


		// utility button control
		public void SetUpDownGrabButtonEnable(bool enable)
		{
			SetUpButtonEnable(enable);
			SetDownButtonEnable(enable);
			SetGrabButtonEnable(enable);
		}


		public void SetUpDownButtonEnable(bool enable)
		{
			SetUpButtonEnable(enable);
			SetDownButtonEnable(enable);
		}


		public void SetUpButtonEnable(bool enable)
		{
			upButton.IsEnabled = true;
		}


		public void SetDownButtonEnable(bool enable)
		{
			downButton.IsEnabled = true;
		}


		public void SetGrabButtonEnable(bool enable)
		{
			grabButton.IsEnabled = true;
		}


		public void EnableBlankButton(bool enable)
		{
			blankButton.IsEnabled = true;
		}


		/// <summary>
		/// Asks the device for its current patch; the app handles the reply.
		/// </summary>
		private void grabButton_Click(object sender, RoutedEventArgs e)
		{
			_ControlApp.RequestCurrentPatchFromDevice();
		}


		/// <summary>
		/// Asks the app to send a null patch to the synth's RAM.
		/// </summary>
		private void blankButton_Click(object sender, RoutedEventArgs e)
		{
			_ControlApp.SendNullPatchToRam();
		}


		// up down button controller
		private void upButton_Click(object sender, RoutedEventArgs e)
		{
			// Loads the patch one row above the active one and then disables up and down for the
			// configured suspend time.
			SelectAndLoadAdjacentItem(-1);
			SuspendUpDownButtons( Glob.Get().ButtonSuspendTimeMs );
		}


		/// <summary>
		/// Same step as the up button, but driven by a plugin message and with no suspend delay.
		/// </summary>
		private void SoftUpButton()
		{
			SelectAndLoadAdjacentItem(-1);
		}


		private void downButton_Click(object sender, RoutedEventArgs e)
		{
			SelectAndLoadAdjacentItem(+1);
			SuspendUpDownButtons( Glob.Get().ButtonSuspendTimeMs );
		}


		private void SoftDownButton()
		{
			SelectAndLoadAdjacentItem(+1);
		}


		//==============================================================
		// Timer control
		private void EventTimerTick(object sender, EventArgs e)
		{
			// Polls the driver for pending events on the UI thread.
			_ControlApp.CheckDriverEvents();
		}


		private void AutosaveTick(object sender, EventArgs e)
		{
			_ControlApp.RunAutosave();
		}


		/// <summary>
		/// A running timer is always stopped first, so a restart with autosave disabled leaves no
		/// timer at all. The interval is whole seconds read from the settings.
		/// </summary>
		public void StartAutosaveTimer()
		{
			if (_AutosaveTimer != null)
			{
				StopAutosaveIntervalTimer();
			}
			if (Glob.Get().AutosaveEnabled)
			{
				_AutosaveTimer = new DispatcherTimer();
				_AutosaveTimer.Tick += new EventHandler(AutosaveTick);
				_AutosaveTimer.Interval = new TimeSpan(0, 0, Glob.Get().AutosaveIntervalSeconds);
				_AutosaveTimer.Start();
			}
		}


		/// <summary>
		/// Detaching the handler and dropping the reference means a later start builds a fresh
		/// timer and no old timer keeps firing.
		/// </summary>
		public void StopAutosaveIntervalTimer()
		{
			if (_AutosaveTimer != null)
			{
				_AutosaveTimer.Stop();
				_AutosaveTimer.Tick -= new EventHandler(AutosaveTick);
				_AutosaveTimer = null;
			}
		}


		public void StartEventTimer()
		{
			if (_EventTimer != null)
			{
				StopEventTimer();
			}
			_EventTimer = new DispatcherTimer();
			_EventTimer.Tick += new EventHandler(EventTimerTick);
			// 25 ms, so up to 40 polls a second.
			_EventTimer.Interval = new TimeSpan(0, 0, 0, 0, 25);
			_EventTimer.Start();
		}


		private void StopEventTimer()
		{
			if (_EventTimer != null)
			{
				_EventTimer.Stop();
				_EventTimer.Tick -= new EventHandler(EventTimerTick);
				_EventTimer = null;
			}
		}


		/// <summary>
		/// Each debug button gets a three-letter tag that DebugMenuClick switches on, so the tags
		/// here and there must match. Window_Loaded calls this once, and only when
		/// SetDebugMenuVisibility(true) ran first; a second call would attach each handler again.
		/// </summary>
		public void InitDebugSubMenu()
		{
			panicExitRibbonButton.Tag = "PNC";
			panicExitRibbonButton.Click += new RoutedEventHandler(DebugMenuClick);
			showVersionRibbonButton.Tag = "REV";
			showVersionRibbonButton.Click += new RoutedEventHandler(DebugMenuClick);
			requestPatchRibbonButton.Tag = "RCP";
			requestPatchRibbonButton.Click += new RoutedEventHandler(DebugMenuClick);
			metaToSysexRibbonButton.Tag = "M2S";
			metaToSysexRibbonButton.Click += new RoutedEventHandler(DebugMenuClick);
			sysexToMetaRibbonButton.Tag = "S2M";
			sysexToMetaRibbonButton.Click += new RoutedEventHandler(DebugMenuClick);
			debugRibbonMenu.Visibility = Visibility.Visible;
		}


		/// <summary>
		/// Takes effect only if called before Window_Loaded runs, since the flag is read only
		/// there.
		/// </summary>
		public void SetDebugMenuVisibility(bool vis)
		{
			_debug_menu_visibility = vis;
		}


		/// <summary>
		/// Sets the skin and subscribes to undo-stack changes so menu states follow undo and redo.
		/// It puts an arrow adorner on the filter drop menu. The Thumb handler is added with
		/// handledEventsToo set, so column-resize drags are seen even after the header has handled
		/// them.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			SkinManager.SkinId = SkinId.Vista;
			_ControlApp.SubscribeToUndoStackChanged(UndoStackChanged);
			SortAdorner sa = new SortAdorner(SearchInDropMenu, ListSortDirection.Ascending);
			AdornerLayer.GetAdornerLayer(SearchInDropMenu).Add(sa);
			AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(this.Thumb_DragDelta), true);
			if (_debug_menu_visibility)
			{
				InitDebugSubMenu();
			}
		}


		private void UndoStackChanged(Object sender)
		{
			UpdateMenuStates();
		}


		private void ListView_PreviewRightButtonDown(object sender, MouseEventArgs e)
		{
			// handler required to suppress default act of selecting the patch under the cursor
		}


		private void TreeView_PreviewDragOver(object sender, System.Windows.DragEventArgs e)
		{
			// code for auto expansion
			// every time the mouse changes position over the tree (which is going to be the case whenever this event is triggered)
			// we need to see if we've entered a new element, and restart a timer... then if it expires
			// we pop the root open.
			if (_LastTreeHoverTarget == null)
			{
				// First event of a hover: the item and time are recorded and nothing expands yet.
				_LastTreeHoverTarget = FindTreeViewItemUnderMouse(LibraryTreeView.Items, e.GetPosition);
				_LastTreeHoverTime = DateTime.Now;
			}
			else
			{
				IconTreeViewItem currentTarget = FindTreeViewItemUnderMouse(LibraryTreeView.Items, e.GetPosition);
				DateTime currentTime = DateTime.Now;

				// Once the time has passed, the node is selected through the app so the list shows
				// its contents, and then it is expanded. Because the start time is not reset,
				// every further drag-over on the same item repeats this.
				if (currentTarget != null && currentTarget.Equals(_LastTreeHoverTarget))
				{
					// we've been over the same element...
					if (currentTime.Subtract(_LastTreeHoverTime).TotalMilliseconds > Glob.Get().HoverExpandMilliseconds)
					{
						// we've been here too long; activate the item and expand
						_ControlApp.TreeSelectionChanged((uint)(currentTarget.Tag));
						if (currentTarget.HasItems)
						{
							currentTarget.IsExpanded = true;
						}
					}
				}
				else
				{
					// A new item, or empty space, restarts the wait; a null target sends the next
					// event back to the first branch.
					_LastTreeHoverTarget = currentTarget;
					_LastTreeHoverTime = currentTime;
				}
			}
		}


		/// <summary>
		/// Builds the help text on folders, banks and device banks and hands it to HelpDisplay with
		/// a title.
		/// </summary>
		private void DisplayFolderHelp()
		{
			string folderHelp = "";
			folderHelp += "Folders: These are containers for patches or for sub-folders,\n";
			folderHelp += "and their purpose is to allow you to organise your patches in a\n";
			folderHelp += "way that suits your workflow\n";
			folderHelp += "Folders are unordered, can contain any number of patches, and\n";
			folderHelp += "can be sorted by any of the columns.\n";
			folderHelp += "\n";
			folderHelp += "Banks: these are a special class of folder, which always contain\n";
			folderHelp += "a fixed number of patches (128). These patches are ordered by index\n";
			folderHelp += "from 0 to 127, and cannot be sorted by column\n";
			folderHelp += "You can use banks to build \"performance sets\" of patches, which\n";
			folderHelp += "can be loaded onto your MiniNova in one operation.\n";
			folderHelp += "A special set of 'device' banks in the folder \"MiniNova\" are mapped\n";
			folderHelp += "to your unit, and these are synchronized whenever the unit is\n";
			folderHelp += "connected.\n";
			folderHelp += "\n";
			folderHelp += "Interaction: \n";
			folderHelp += " - when you drag or paste a patch into a bank it will overwrite one\n";
			folderHelp += "   or more patches, but in a folder, a new patch is added\n";
			folderHelp += " - if you delete a patch in a bank, it will be reset to the\n";
			folderHelp += "   InitPatch, but deleting a patch from a folder will remove it.\n";
			folderHelp += " - If you drag a patch onto a 'device' bank, it will be sent to the\n";
			folderHelp += "   corresponding bank and patch on the MiniNova\n";
			folderHelp += " - You may drag or paste other banks onto 'device' banks to load\n";
			folderHelp += "   all the patches in bank on the device";
			HelpDisplay hd = new HelpDisplay("Banks and Folders", folderHelp);
		}


		/// <summary>
		/// The add drop-menu entries are told apart by Uid, so the markup must set one of the three
		/// strings checked here; any other Uid is ignored.
		/// </summary>
		private void AddFolderMenuItem_Click(object sender, RoutedEventArgs e)
		{
			MenuItem mi = sender as MenuItem;
			if (mi != null)
			{
				string uid = mi.Uid;
				if (uid == "newFolder")
				{
					_ControlApp.CreateNewFolder();
				}
				else if (uid == "newBank")
				{
					_ControlApp.CreateNewBank();
				}
				else if (uid == "help")
				{
					DisplayFolderHelp();
				}
			}
		}


		private void DeleteFolderButton_Click(object sender, RoutedEventArgs e)
		{
			_ControlApp.DeleteSelectedNode();
		}


		/// <summary>
		/// Both add buttons share one enable state.
		/// </summary>
		public void EnableFolderAddButton(bool enable)
		{
			addBankButton.IsEnabled = addFolderButton.IsEnabled = enable;
		}


		public void EnableFolderDeleteButton(bool enable)
		{
		}


		/// <summary>
		/// The version string must split on spaces and tabs into at least five tokens: the third is
		/// the revision and the fourth and fifth are the date. A shorter string throws
		/// IndexOutOfRangeException, and runs of separators produce empty tokens that shift the
		/// positions.
		/// </summary>
		private void ShowVersionDialogue()
		{
			var vs = Glob.Get().WinLibVersionString;
			var tokens = vs.Split(new char[] { ' ', '\t' });

			MessageBox.Show(
				" Revision (min): " + tokens[2] + "\n"
				+ " Date: " + tokens[3] + " " + tokens[4]
			);
		}


		/// <summary>
		/// The sender must be a RibbonButton whose Tag is one of the strings set in
		/// InitDebugSubMenu; any other tag does nothing.
		/// </summary>
		private void DebugMenuClick(object sender, RoutedEventArgs e)
		{
			string tag = (string)((sender as RibbonButton).Tag);

			if (tag == "S2M")
			{
				_ControlApp.CopySysexToMetadata();
			}
			else if (tag == "M2S")
			{
				_ControlApp.CopyMetadataToSysex();
			}
			else if (tag == "PNC")
			{
				_ControlApp.ForceShutdown();
			}
			else if (tag == "REV")
			{
				ShowVersionDialogue();
			}
			else if (tag == "RCP")
			{
				CInteropAccessor.Get().RequestCurrentPatchSelection();
			}
		}


		// patch library view callbacks
		private void Window1_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// CTRL + key combination intercepts here
			if (Keyboard.Modifiers == ModifierKeys.Control && !_EditInProgress)
			{
				// Runs before controls see the key, and only when Control is the sole modifier and
				// no edit is open. Ctrl+Shift combinations and keys typed into a name box are
				// therefore left alone.
				bool list = false;
				bool tree = false;
				// C, X and V follow the rules of the ribbon's Copy, Cut and Paste buttons.
				bool comms_idle = !_ControlApp.ComThreadActive;
				// Focus decides whether C and X act on the tree node or on the list selection.
				// With neither focused they do nothing but are still marked handled.
				if (ListViewHasFocus())
				{
					list = true;
				}
				else if (TreeViewHasFocus())
				{
					tree = true;
				}
				bool handled = true;
				switch (e.Key)
				{
				case Key.Z:
					_ControlApp.InvokeUndo();
					break;
				case Key.Y:
					_ControlApp.InvokeRedo();
					break;
				case Key.C:
					// copy selected.. either tree or list, as appropriate
					if (!_ControlApp.CanCopySelection())
						break;
					if (tree)
					{
						_ControlApp.CopySelectedNode();
					}
					else if (list) // must be list...
					{
						_ControlApp.CopySelectedPatches();
					}
					break;
				// Paste always passes true, targeting the library list, whatever has focus.
				case Key.V:
					if (comms_idle && _ControlApp.CanPasteSelection())
						_ControlApp.Paste(true);	// target selected library member
					break;
				case Key.X:
					if (!comms_idle || !_ControlApp.CanCopySelection())
						break;
					if (tree) // if tree has focus, cut tree item
					{
						_ControlApp.CutSelectedNode();
					}
					else if (list)
					{
						_ControlApp.CutSelectedPatches();
					}
					break;
				// Other Ctrl keys stay unhandled and reach the focused control.
				default:
					handled = false;
					break;
				}
				e.Handled = handled;
			}
		}


		// library gen cat cell controller
		// context menu creation and manipulation.
		private void CancelGenCatContextMenu()
		{
			// The menu is rebuilt on every open, so closing detaches its Closed handler, empties
			// it and takes it off the text block. The kind goes back to Neither and the edit flag
			// clears. The target patch is left in place and overwritten on the next open.
			if ((_PopupTextBlock != null) && (_PopupTextBlock.ContextMenu != null))
			{
				_PopupTextBlock.ContextMenu.Closed -= GenCatContext_Closed;
				_PopupTextBlock.ContextMenu.Items.Clear();
				_PopupTextBlock.ContextMenu = null;
			}
			_PopupGenCat = CGenCat.GenCat.Neither;
			_GenCatEditInProgress = false;
		}


		/// <summary>
		/// Each item's Tag holds the integer index of a genre or category, set in
		/// AddContextMenuToTextBlock, and that index is looked up again to get the value passed to
		/// the app. With the kind at Neither nothing changes, though the click is still marked
		/// handled.
		/// </summary>
		private void GenCatContext_Click(object sender, RoutedEventArgs e)
		{
			MenuItem mi = sender as MenuItem;
			if ((mi != null) && (_PopupTargetPatch != null))
			{
				switch (_PopupGenCat)
				{
				case CGenCat.GenCat.Gen:
					_ControlApp.ChangePatchGenre(_PopupTargetPatch, CGenre.Get.Lookup((int)mi.Tag));
					break;
				case CGenCat.GenCat.Cat:
					_ControlApp.ChangePatchCategory(_PopupTargetPatch, CCategory.Get.Lookup((int)mi.Tag));
					break;
				}
				e.Handled = true;
			}
		}


		/// <summary>
		/// A fresh menu for each open lists every genre or category with its index as Tag;
		/// assigning it replaces any menu already on the block.
		/// </summary>
		private void AddContextMenuToTextBlock(TextBlock tb, CGenCat.GenCat which)
		{
			List<CIndexedString> lcis = (which == CGenCat.GenCat.Gen) ? CGenre.Get.LCIS : CCategory.Get.LCIS;
			ContextMenu cm = new ContextMenu();
			cm.Closed += GenCatContext_Closed;
			foreach (CIndexedString cis in lcis)
			{
				MenuItem mi = new MenuItem();
				mi.Header = cis.Name;
				mi.Tag = cis.Index;
				mi.Click += GenCatContext_Click;
				cm.Items.Add(mi);
			}
			tb.ContextMenu = cm;
		}


		/// <summary>
		/// Closing ends the gen/cat edit whether a choice was made or not. The choice has to be
		/// applied before this reset, because the reset clears the kind the click handler switches
		/// on.
		/// </summary>
		private void GenCatContext_Closed(object sender, RoutedEventArgs e)
		{
			CancelGenCatContextMenu();
			e.Handled = true;
		}


		/// <summary>
		/// On a left press, opens the genre or category menu for the row under the pointer, unless
		/// a drag or gen/cat edit is running. A name edit in progress is cancelled first, and rows
		/// whose parent asset cannot modify contents get no menu.
		/// </summary>
		private void GenCat_MouseDown(object sender, MouseEventArgs e, CGenCat.GenCat which)
		{
			if (_DragInProgress || (e.LeftButton != MouseButtonState.Pressed) || _GenCatEditInProgress)
			{
				return;
			}

			if (_TextEditInProgress) // ignore dubious code path
			{
				CancelTextEditing();
			}
			// Finds the row by hit-testing every generated row container against the pointer; -1
			// means the press missed all rows.
			int index = GetListIndex(e.GetPosition);
			if (index >= 0)
			{
				// Get the semantic id of the list item - we don't need it, 
				// but the asset check should always succeed.
				//
				Patch p = LibraryListView.Items.GetItemAt(index) as Patch;

				// The parent asset decides whether the patch may change, so FindAssetByTag must
				// return a node for the patch's ParentId.
				if (!_ControlApp.FindAssetByTag(p.ParentId).CanModifyContents)
				{
					return;
				}

				TextBlock tb = sender as TextBlock;

				// hide selection color when opening the menu (potential source of confusion otherwise)
				SetGenCatBackground(tb, false);

				// add the right menu to the text block, and cue it.
				AddContextMenuToTextBlock(tb, which);
				tb.ContextMenu.PlacementTarget = tb;
				// The flag is set before the menu opens, so hover handlers already see an edit in
				// progress while it appears.
				_GenCatEditInProgress = true;
				tb.ContextMenu.IsOpen = true;

				// store state for the menu 
				_PopupGenCat = which;
				_PopupTargetPatch = LibraryListView.Items.GetItemAt(index) as Patch;
				ListViewItem lvi = LibraryListView.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
				// If the pressed row was not selected, the selection moves to just that patch so
				// the highlighted row is the one being changed.
				if ((lvi != null) && (!lvi.IsSelected))
				{
					ForcePatchVisualSelection(_PopupTargetPatch);
				}
				_PopupTextBlock = tb; // to cancel...
			}
		}


		private void ListGen_PreviewMouseDown(object sender, MouseEventArgs e)
		{
			GenCat_MouseDown(sender, e, CGenCat.GenCat.Gen);
		}


		private void ListCat_PreviewMouseDown(object sender, MouseEventArgs e)
		{
			GenCat_MouseDown(sender, e, CGenCat.GenCat.Cat);
		}


		/// <summary>
		/// Highlights with a gray brush at 0.3 opacity and clears with the same brush at 0, so the
		/// block keeps a non-null background in both states.
		/// </summary>
		private void SetGenCatBackground(TextBlock tb, bool selected)
		{
			if (tb != null)
			{
				SolidColorBrush br = new SolidColorBrush(Colors.Gray);
				br.Opacity = selected ? 0.3 : 0.0;
				tb.Background = br;
			}
		}


		/// <summary>
		/// No hover highlight while any edit or a drag is running.
		/// </summary>
		private void GenCat_MouseEnter(object sender, MouseEventArgs e)
		{
			if (!_EditInProgress && !_DragInProgress)
			{
				SetGenCatBackground(sender as TextBlock, true);
			}
		}


		private void GenCat_MouseLeave(object sender, MouseEventArgs e)
		{
			SetGenCatBackground(sender as TextBlock, false);
		}


		// text editing



		public bool _GenCatEditInProgress
		{
			get { return _gencat_edit_in_progress; }
			set{ _gencat_edit_in_progress = value; }
		}


		public bool _TextEditInProgress
		{
			get { return _text_edit_in_progress; }
			set { _text_edit_in_progress = value; }
		}


		/// <summary>
		/// True while a gen/cat menu, a list name edit or a tree name edit is open; shortcuts,
		/// drags, deletes and hover highlights check it.
		/// </summary>
		public bool _EditInProgress
		{
			get { return _gencat_edit_in_progress || _text_edit_in_progress || _tree_edit_in_progress; }
		}


		/// <summary>
		/// Off uses a fully transparent white brush, so the block looks plain but keeps a
		/// background.
		/// </summary>
		private void LowLightBlock(TextBlock tb, bool on)
		{
			SolidColorBrush br = new SolidColorBrush(on ? Colors.Gray : Colors.White);
			br.Opacity = on ? 0.3 : 0.0;
			tb.Background = br;
		}


		/// <summary>
		/// The sender is the name cell Grid: child 0 is the TextBlock shown normally and child 1 is
		/// the TextBox used for editing. ListText_PreviewMouseDown and MenuInvokedRename rely on
		/// the same layout.
		/// </summary>
		private void ListText_MouseEnter(object sender, MouseEventArgs e)
		{
			if (_EditInProgress)
			{
				return;
			}

			Grid g = sender as Grid;
			if (g != null)
			{
				TextBlock tb = g.Children[0] as TextBlock;
				if (tb != null)
				{
					LowLightBlock(tb, true);
				}
			}
		}


		private void ListText_MouseLeave(object sender, MouseEventArgs e)
		{
			if (_EditInProgress)
			{
				return;
			}
			// If a text box is still recorded while no edit is open, it is dropped and the click
			// time reset, so the next press cannot complete a rename.
			if (_EditTextBox != null)
			{
				_EditTextBox = null;
				_ClickTime = DateTime.MaxValue;
			}
			Grid g = sender as Grid;
			if (g != null)
			{
				TextBlock tb = g.Children[0] as TextBlock;
				if (tb != null)
				{
					LowLightBlock(tb, false);
				}
			}
		}


		/// <summary>
		/// Hides the edit box with zero height so it takes no layout space, shows the static name
		/// again, restores the selection from before the edit and gives focus back to the list.
		/// Nothing is saved here; EndListTextEdit saves first. The flag is cleared even when no box
		/// was open.
		/// </summary>
		private void CancelTextEditing()
		{
			if (_EditTextBox != null)
			{
				_EditPatch = null;
				_EditTextBox.Visibility = Visibility.Hidden;
				_EditTextBox.Height = 0;
				_StaticTextBlock.Visibility = Visibility.Visible;
				if (_EditSelectedIndex >= 0)
				{
					// Restoring the index makes the edited row the list's selection again.
					LibraryListView.SelectedIndex = _EditSelectedIndex;
				}
				LibraryListView.Focus();
				if (_EditTextBox != null)
				{
					_EditTextBox.PreviewKeyDown -= ListText_PreviewKeyDown;
				}
				_EditTextBox = null;
				_StaticTextBlock = null;
			}
			_TextEditInProgress = false;
		}


		/// <summary>
		/// Shows the edit box in place of the static name at the same size, filled with the current
		/// text. It records the selected patch and index, then clears the selection, which
		/// CancelTextEditing later restores. Return commits through ListText_PreviewKeyDown, and
		/// losing focus commits through ListText_LostFocus.
		/// </summary>
		private void StartTextEditing(TextBlock tb, TextBox ed)
		{
			if ((tb != null) && (ed != null))
			{
				ed.Text = tb.Text;
				ed.Visibility = Visibility.Visible;
				ed.Height = tb.Height;
				ed.Width = tb.Width;
				ed.Margin = new Thickness(0);
				ed.BorderThickness = new Thickness(1);
				tb.Visibility = Visibility.Hidden;
				// The patch renamed is the selected item, not necessarily the row that was
				// clicked; when the rename comes from the menu, exactly one row is selected and
				// the two match.
				_EditPatch = LibraryListView.SelectedItem as Patch;
				_EditSelectedIndex = LibraryListView.SelectedIndex;
				LibraryListView.SelectedIndex = -1;
				LibraryListView.SelectedItems.Clear();
				SolidColorBrush br = new SolidColorBrush(Colors.Blue);
				br.Opacity = 0.9;
				ed.Foreground = br;
				br = new SolidColorBrush(Colors.White);
				br.Opacity = 0.1;
				ed.Background = br;
				ed.Focus();
				ed.PreviewKeyDown += ListText_PreviewKeyDown;
				_EditTextBox = ed;
				_StaticTextBlock = tb;
				_TextEditInProgress = true;
			}
		}


		/// <summary>
		/// Hands the typed text to the app together with the patch, then closes the editor.
		/// _EditPatch is null when no edit started here, so a stray call only resets state.
		/// </summary>
		private void EndListTextEdit(TextBox tb)
		{
			// sanity preservation...
			if (_EditPatch != null)
			{
				_ControlApp.PatchNameChanged(_EditPatch, tb.Text);
			}
			CancelTextEditing();
		}


		/// <summary>
		/// Only Return commits here; all other keys reach the text box.
		/// </summary>
		private void ListText_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				EndListTextEdit(sender as TextBox);
			}
		}


		/// <summary>
		/// Slow double-click rename: a second left press on the same name block, between 500 and
		/// 2000 ms after the first, opens the editor. A press is ignored while a drag runs or while
		/// the app reports that the selection cannot be cut.
		/// </summary>
		private void ListText_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// sanity...
			if (_DragInProgress || !_ControlApp.CanCutSelection() || (e.LeftButton != MouseButtonState.Pressed))
			{
				return;
			}
			// gen cat menu can be active
			if (_GenCatEditInProgress)
			{
				CancelGenCatContextMenu();
			}

			// find the grid -> we always want to know what the structure is, because it is a fairly complex
			// mixture of left side text and temporary controls, which can end up in some fairly strange layouts
			Grid g = sender as Grid;

			TextBlock tb = g.Children[0] as TextBlock;
			TextBox tbox = g.Children[1] as TextBox;

			// Every press becomes the reference for the next one, including presses that start
			// nothing.
			DateTime now = DateTime.Now;
			DateTime lastClick = _ClickTime;
			_ClickTime = now;

			// Already in text editing??
			if (_EditInProgress && (_EditTextBox != null) && (_EditTextBox.Equals(tbox)))
			{
				// A press inside the box already being edited is left to the box.
				return;
			}

			TimeSpan delta = new TimeSpan(now.Ticks - lastClick.Ticks);
			double millis = delta.TotalMilliseconds;
			// Example: presses at 0 ms and 800 ms start editing; a gap of 300 ms is too short,
			// like a normal double-click, and 2500 ms is too long, so that press just becomes the
			// new first click.
			if ((millis > 500) && (millis < 2000) && (tb == _LastClicked))
			{
				StartTextEditing(tb, tbox);

				e.Handled = true;
			}
			_LastClicked = tb;
		}


		/// <summary>
		/// Rename from the context menu needs exactly one selected patch and no drag. It closes any
		/// gen/cat menu or mouse-started edit, finds the Grid named NameText in the row's template,
		/// and then starts editing the same way the mouse does.
		/// </summary>
		private void MenuInvokedRename()
		{
			if (_DragInProgress || !_ControlApp.CanCutSelection() || (LibraryListView.SelectedItems.Count != 1))
			{
				return;
			}
			// gen cat menu can be active
			if (_GenCatEditInProgress)
			{
				CancelGenCatContextMenu();
			}
			// avoid cases where mouse-based rename interferes
			if (_text_edit_in_progress)
			{
				CancelTextEditing();
			}

			Patch p = LibraryListView.SelectedItem as Patch;
			ListViewItem lvi = ((ListViewItem)(LibraryListView.ItemContainerGenerator.ContainerFromItem(p)));
			Grid g = FindDescendentByNameAndType<Grid>("NameText", lvi);
			if (g != null)
			{
				TextBlock tb = g.Children[0] as TextBlock;
				TextBox tbox = g.Children[1] as TextBox;
				if ((tb != null) && (tbox != null))
				{
					StartTextEditing(tb, tbox);
				}
			}
		}


		private void ListText_MouseUp(object sender, MouseButtonEventArgs e)
		{
		}


		/// <summary>
		/// Clicking elsewhere commits the name just as Return does.
		/// </summary>
		private void ListText_LostFocus(object sender, RoutedEventArgs e)
		{
			// kill editing...
			EndListTextEdit(sender as TextBox);
		}


		private void ResetLibraryListMenuOps()
		{
			_SharedCopyList.Clear();
		}


		/// <summary>
		/// After copying, menu states are refreshed so that Paste can become available.
		/// </summary>
		private void ListContextCopy()
		{
			ResetLibraryListMenuOps();
			if (LibraryListView.SelectedItems.Count > 0)
			{
				// list items always copy controlled op...
				_ControlApp.CopySelectedPatches();
				UpdateMenuStates();
			}
		}


		private void ListContextCut()
		{
			ResetLibraryListMenuOps();
			if (LibraryListView.SelectedItems.Count > 0)
			{
				// list items always cut controlled op...
				_ControlApp.CutSelectedPatches();
			}
		}


		private void ListContextPaste()
		{
			_ControlApp.Paste(true);
		}


		private void ListContextDelete()
		{
			if (LibraryListView.SelectedItems.Count > 0)
			{
				_ControlApp.DeleteSelectedPatches();
			}
		}


		private void ListContextRename()
		{
			MenuInvokedRename();
		}


		private void ListContextGrab()
		{
			_ControlApp.RequestCurrentPatchFromDevice();
		}


		private void ListContextListen()
		{
			if (LibraryListView.SelectedItems.Count == 1)
			{
				Patch p = LibraryListView.SelectedItem as Patch;
				_ControlApp.ListenToPatch(ref p);
			}
		}


		/// <summary>
		/// Asks the app to show the patch at its own location and select it there.
		/// </summary>
		private void ListContextLocate()
		{
			if (LibraryListView.SelectedItems.Count == 1)
			{
				Patch sel = LibraryListView.SelectedItem as Patch;
				// switch the set and select...
				_ControlApp.LocateAndSelectPatch(sel);
			}
		}


		/// <summary>
		/// Works out where an import goes. With a selected patch, the target is that row's index
		/// (negatives clamped to 0), and a check is needed if its parent is a device node. With no
		/// patch selected, the selected tree node is used at index 0. Imports into device nodes ask
		/// COpCheck to confirm a flash write first; with nothing selected in either view, nothing
		/// happens.
		/// </summary>
		private void ListContextImport()
		{
			// importing can be either onto or into a device bank...
			bool doCheck = true;
			int target = 0;
			bool doTransaction = false;
			Patch patch = LibraryListView.SelectedItem as Patch;
			if (patch != null)
			{
				doCheck = _ControlApp.FindAssetByTag(patch.ParentId) is DeviceNode;
				target = LibraryListView.SelectedIndex;
				if (target < 1)
				{
					target = 0;
				}
				doTransaction = true;
			}
			else
			{
				IconTreeViewItem item = LibraryTreeView.SelectedItem as IconTreeViewItem;
				if (item != null)
				{
					doCheck = _ControlApp.FindAssetByTag((uint)(item.Tag)) is DeviceNode;
					doTransaction = true;
				}
			}
			if (doTransaction)
			{
				if (!doCheck || COpCheck.CheckFlashWriteOperation("import sysex", true))
				{
					_ControlApp.ImportSysexToFolder(target);
				}
			}
		}


		private void ListContextExport()
		{
			if (LibraryListView.SelectedItems.Count > 0)
			{
				_ControlApp.ExportSelectedPatchesToSysexFile();
			}
		}


		/// <summary>
		/// Each item's Tag is its ListMenuId, which FindListMenuItem and the click switch read
		/// back; FindListMenuItem returns null for ids that have no item added here. The Opened
		/// handler is attached once, so the enable states are worked out fresh each time the menu
		/// opens.
		/// </summary>
		private void CreateLibraryListContextMenu()
		{
			LibraryListMenu.Opened += LibraryListMenu_Opened;
			LibraryListMenu.Items.Clear();

			MouseEventHandler enter = null;
			MouseEventHandler leave = null;
			// enter and leave stay null, so list items get only the click handler.
			RoutedEventHandler click = new RoutedEventHandler(LibraryListMenuItem_Click);

			// Note that these tags MUST correspond to the integer ore
			// the ListMenuId members due to the way the checks are done...
			AddListMenuItem(LibraryListMenu, "Cut", ListMenuId.Cut, enter, leave, click);
			AddListMenuItem(LibraryListMenu, "Copy", ListMenuId.Copy, enter, leave, click);
			AddListMenuItem(LibraryListMenu, "Paste", ListMenuId.Paste, enter, leave, click);
			AddListMenuItem(LibraryListMenu, "Delete/Reset", ListMenuId.Delete, enter, leave, click);
			AddListMenuItem(LibraryListMenu, "Rename", ListMenuId.Rename, enter, leave, click);
			LibraryListMenu.Items.Add(new Separator());
			AddListMenuItem(LibraryListMenu, "Go to location", ListMenuId.Locate, enter, leave, click);
			AddListMenuItem(LibraryListMenu, "Grab", ListMenuId.Grab, enter, leave, click);
			LibraryListMenu.Items.Add(new Separator());
			AddListMenuItem(LibraryListMenu, "Export SysEx", ListMenuId.ExportSysex, enter, leave, click);
			AddListMenuItem(LibraryListMenu, "Import SysEx", ListMenuId.ImportSysex, enter, leave, click);
		}


		/// <summary>
		/// Dispatches on the ListMenuId stored in the item's Tag. A NotImplementedException from
		/// any action is shown in a message box, and other exceptions propagate.
		/// </summary>
		private void LibraryListMenuItem_Click(object sender, RoutedEventArgs e)
		{
			MenuItem mi = sender as MenuItem;
			if (mi != null)
			{
				ListMenuId id = (ListMenuId)(mi.Tag);

				// Some of these can be exceptional
				try
				{
					switch (id)
					{
					case ListMenuId.Copy:
						ListContextCopy();
						break;
					case ListMenuId.Cut:
						ListContextCut();
						break;
					case ListMenuId.Delete:
						ListContextDelete();
						break;
					case ListMenuId.Paste:
						ListContextPaste();
						break;
					case ListMenuId.Rename:
						ListContextRename();
						break;
					case ListMenuId.Grab:
						ListContextGrab();
						break;
					case ListMenuId.Locate:
						ListContextLocate();
						break;
					case ListMenuId.ExportSysex:
						ListContextExport();
						break;
					case ListMenuId.ImportSysex:
						ListContextImport();
						break;
					}
				}
				catch (NotImplementedException exc)
				{
					MessageBox.Show(exc.Message);
				}
			}
			e.Handled = true;
		}


		/// <summary>
		/// Tags for list menu items; their values run from 0 in declaration order.
		/// </summary>
		enum ListMenuId
		{
			Cut,
			Copy,
			Paste,
			Delete,
			Rename,
			Grab,
			Listen,
			Locate,
			ExportSysex,
			ImportSysex,
			Reset,
			Load,
			GetChecksum
		}


		/// <summary>
		/// Runs on every open. Open edits are closed first, so no rename or gen/cat choice is left
		/// half done under the menu. Items that change data also need the comms thread to be idle;
		/// Copy does not.
		/// </summary>
		private void LibraryListMenu_Opened(object sender, RoutedEventArgs e)
		{
			// close any context menu cleanly.
			CancelAllEdits();

			int SelItemCount = LibraryListView.SelectedItems.Count;
			IconTreeViewItem item = LibraryTreeView.SelectedItem as IconTreeViewItem;
			AssetNode node = null;
			bool not_locked = !_ControlApp.ComThreadActive;
 
			if (item != null)
			{
				node = _ControlApp.FindAssetByTag((uint)(item.Tag));
			}
			EnableListMenuItem(LibraryListMenu, ListMenuId.Delete, _ControlApp.CanDeleteSelectedPatches() &  not_locked);
			EnableListMenuItem(LibraryListMenu, ListMenuId.Copy, _ControlApp.CanCopySelectedPatches());
			EnableListMenuItem(LibraryListMenu, ListMenuId.Cut, _ControlApp.CanCutSelectedPatches() &  not_locked);

			bool locate_en = false;
			// Go to location is offered only when one patch is selected, a non-terminal node is
			// selected in the tree, and the patch's parent is a different node from that one.
			if (SelItemCount == 1 && node != null && !node.IsTerminal) // ignore current asset...
			{
				Patch sel = LibraryListView.SelectedItem as Patch;
				if (!_ControlApp.FindAssetByTag(sel.ParentId).Equals(node))
				{
					locate_en = true;
				}
			}
			EnableListMenuItem(LibraryListMenu, ListMenuId.Locate, locate_en);
			EnableListMenuItem(LibraryListMenu, ListMenuId.Rename, _ControlApp.CanModifySelectedPatches() &  not_locked);
			EnableListMenuItem(LibraryListMenu, ListMenuId.Paste, _ControlApp.CanPasteSelection() &  not_locked);
			// Grab needs a node whose contents can change, at most one selected patch, a device
			// connection and an idle comms thread.
			EnableListMenuItem(LibraryListMenu, ListMenuId.Grab, (node != null && node.CanModifyContents && LibraryListView.SelectedItems.Count < 2 && _ControlApp.IsConnectedToDevice()) & not_locked);
			EnableListMenuItem(LibraryListMenu, ListMenuId.ExportSysex, (SelItemCount > 0) &  not_locked);
			EnableListMenuItem(LibraryListMenu, ListMenuId.ImportSysex, node != null && node.CanAddContents &  not_locked);

			e.Handled = true;
		}


		private void LibraryListMenu_Click(object sender, MouseEventArgs e)
		{
		}


		/// <summary>
		/// Removing and re-adding the last SortDescription makes the view sort again after patch
		/// values change, keeping the chosen column and direction; with no sort it does nothing.
		/// </summary>
		public void RefreshSortColumn()
		{
			int count = LibraryListView.Items.SortDescriptions.Count;
			if (count > 0)
			{
				SortDescription sd = LibraryListView.Items.SortDescriptions[count - 1];
				LibraryListView.Items.SortDescriptions.Remove(sd);
				LibraryListView.Items.SortDescriptions.Add(sd);
			}
		}


		/// <summary>
		/// Only one column sorts at a time: the old arrow is removed and all SortDescriptions are
		/// cleared before the new one is added, and null leaves the list unsorted. With
		/// ForceAscending no arrow is drawn. Each header's Tag must hold the name of the patch
		/// property to sort on.
		/// </summary>
		private void SetSortColumn(GridViewColumnHeader gvch, bool ForceAscending)
		{
			// have we been locked?
			if (SortColumnIsLocked)
			{
				return;
			}

			if ((_CurrentLibrarySortColumn != null) && (_CurrentLibrarySortAdorner != null))
			{
				// The old arrow comes off the old header before any new one is drawn.
				AdornerLayer.GetAdornerLayer(_CurrentLibrarySortColumn).Remove(_CurrentLibrarySortAdorner);
			}

			LibraryListView.Items.SortDescriptions.Clear();

			if (gvch != null) // unsorted...
			{
				string colname = gvch.Tag as string;

				// if this is the same column we last sorted, then sort in reverse, and vice versa
				ListSortDirection lsd = ListSortDirection.Ascending;

				if (!ForceAscending) // used on lock
				{
					// Example: the first click on a header sorts it ascending; a second click sees
					// an ascending arrow on that header and sorts descending; a third sees
					// descending and goes back to ascending.
					if (_CurrentLibrarySortColumn == gvch && _CurrentLibrarySortAdorner.Direction == lsd)
					{
						lsd = ListSortDirection.Descending;
					}
					_CurrentLibrarySortAdorner = new SortAdorner(gvch, lsd);
					AdornerLayer.GetAdornerLayer(gvch).Add(_CurrentLibrarySortAdorner);
				}
				LibraryListView.Items.SortDescriptions.Add(new SortDescription(colname, lsd));
			}
			_CurrentLibrarySortColumn = gvch;
		}


		private void SortClick(object sender, RoutedEventArgs e)
		{
			CancelAllEdits();
			if (SortColumnIsLocked)
			{
				return;
			}
			SetSortColumn(sender as GridViewColumnHeader, false);
		}


		/// <summary>
		/// Disabling sorts ascending on the index column before setting the lock, because
		/// SetSortColumn refuses to run once the lock is set. Enabling clears the lock and then
		/// clears all sorting.
		/// </summary>
		public void EnableListSorting(bool enable)
		{
			// on/off of any led-on column doesn't need to be handled, but we need to maintain a led-on when
			// off operation is demanded.
			if (enable)
			{
				SortColumnIsLocked = false;
				SetSortColumn(null, false);
			}
			else // ForceAscending...
			{
				SetSortColumn(IndexColumnHeader, true);
				SortColumnIsLocked = true;
			}
		}


		/// <summary>
		/// Case-insensitive substring match over the enabled fields; an empty filter or a disabled
		/// filter box lets every patch through. Each enabled field must be non-null. Example: "bas"
		/// lets through a patch whose genre is "Bass" when genre matching is on.
		/// </summary>
		private bool ListFilterPredicate(object obj)
		{
			bool passed = false;

			if ((_CurrentFilterString.Length == 0) || !filterText.IsEnabled)
			{
				passed = true;
			}
			else
			{
				string fs = _CurrentFilterString.ToLower();
				Patch p = obj as Patch;

				if ((_FilterWithName && p.Name.ToLower().Contains(fs))
					|| (_FilterWithCategory && p.Category.ToLower().Contains(fs))
					|| (_FilterWithGenre && p.Genre.ToLower().Contains(fs))
					|| (_FilterWithLocation && p.Location.ToLower().Contains(fs)))
				{
					passed = true;
				}
			}
			return passed;
		}


		/// <summary>
		/// Assigning Filter again on each text change makes the view run the predicate over all
		/// patches again.
		/// </summary>
		private void ListFilterChanged(object sender, RoutedEventArgs e)
		{
			TextBox tb = sender as TextBox;
			_CurrentFilterString = tb.Text;
			LibraryListView.Items.Filter = ListFilterPredicate;
		}


		/// <summary>
		/// Each menu item's Tag is a three-letter string naming a field. Toggling a field does not
		/// refilter by itself; that happens on the next text change or EnableListFilter call.
		/// </summary>
		private void FilterSelector_ItemClicked(object sender, RoutedEventArgs e)
		{
			MenuItem mi = sender as MenuItem;
			string what = (string)(mi.Tag);
			switch (what)
			{
			case "nam":
				_FilterWithName = (bool)(mi.IsChecked);
				break;
			case "gen":
				_FilterWithGenre = (bool)(mi.IsChecked);
				break;
			case "cat":
				_FilterWithCategory = (bool)(mi.IsChecked);
				break;
			case "loc":
				_FilterWithLocation = (bool)(mi.IsChecked);
				break;
			}
		}


		/// <summary>
		/// Disabling the box makes the predicate let everything through while the typed text is
		/// kept; the filter is reassigned so the view updates either way.
		/// </summary>
		public void EnableListFilter(bool enable)
		{
			filterText.IsEnabled = enable;
			LibraryListView.Items.Filter = ListFilterPredicate;
			SearchInDropMenu.IsEnabled = enable;
		}


		/// <summary>
		/// A double-click on a row, found by walking up from the clicked element, sends the single
		/// selected patch to the device's RAM and makes it active, then suspends the up and down
		/// buttons. Clicks on empty space, multiple selections, no hardware or a busy comms thread
		/// do nothing.
		/// </summary>
		private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// filter out empty space clicks
			object o = e.OriginalSource;
			if (!CInteropAccessor.Get().IsConnectedToHardware() || _ControlApp.ComThreadActive)
			{
				return;
			}
			ListViewItem lvi = FindFirstAncestorOfType<ListViewItem>((DependencyObject)o);

			if (lvi != null)
			{
				if (LibraryListView.SelectedItems.Count == 1)
				{
					Patch sel = LibraryListView.SelectedItem as Patch;
					if (sel != null)
					{
						_ControlApp.SendPatchToRam(ref sel, false);
						_ControlApp.SetAsActivePatch(sel);
						UpdateMenuStates();
						SuspendUpDownButtons(Glob.Get().ButtonSuspendTimeMs);
					}
				}
			}
		}


		// DND Section
		public ListViewItem GetListViewItem(int index)
		{
			// Returns null while row containers are still being generated, and also for rows that
			// have no container, so callers treat such rows as absent.
			if (LibraryListView.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
			{
				return null;
			}
			return LibraryListView.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
		}


		/// <summary>
		/// Tests the rows one by one in view order, and the first whose bounds contain the pointer
		/// wins. The delegate is normally an event's GetPosition, so the point is taken relative to
		/// each row in turn.
		/// </summary>
		private int GetListIndex(GetPositionDelegate getPos)
		{
			for (int index = 0; index < LibraryListView.Items.Count; ++index)
			{
				ListViewItem item = GetListViewItem(index);
				if ((item != null) && IsMouseOverTarget(item, getPos))
				{
					return index;
				}
			}
			return -1;
		}


		/// <summary>
		/// Matches by Uid rather than by reference; if no row has that Uid, nothing is left
		/// selected.
		/// </summary>
		private void ForcePatchVisualSelection(Patch p)
		{
			LibraryListView.SelectedItems.Clear();
			for (int index = 0; index < LibraryListView.Items.Count; ++index)
			{
				if ((LibraryListView.Items[index] as Patch).Uid == p.Uid)
				{
					LibraryListView.SelectedIndex = index;
					break;
				}
			}
		}


		/// <summary>
		/// Each selection change is reported to the app first, and menu states are then recomputed
		/// from the app's view of the selection.
		/// </summary>
		private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			_ControlApp.ListSelectionChanged();
			UpdateMenuStates();
		}


		/// <summary>
		/// Closes the list name edit, the gen/cat menu and the tree name edit. A tree edit with
		/// changed text is committed as a rename by CancelTreeNameEdit, while a list name edit is
		/// dropped unsaved.
		/// </summary>
		private void CancelAllEdits()
		{
			CancelTextEditing();
			CancelGenCatContextMenu();
			CancelTreeNameEdit();
		}


		private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// With Alt held, WPF reports the key as Key.System, so the arrow state is read from
			// Keyboard, and exactly one of Up or Down must be down. Alt+Up asks the app to move
			// the selected patch one place earlier and Alt+Down one place later; the event is
			// handled only if the app made the move.
			if (e.Key == Key.System)
			{
				if ((Keyboard.IsKeyDown(Key.Up) ^ Keyboard.IsKeyDown(Key.Down)) && (Keyboard.Modifiers == ModifierKeys.Alt))
				{
					Patch p = LibraryListView.SelectedItem as Patch;
					// Up = -1, Down = 1 for order change
					if (_ControlApp.MovePatchInBank(p, Keyboard.IsKeyDown(Key.Up) ? -1 : +1))
					{
						LibraryListView.ScrollIntoView(LibraryListView.SelectedItem);
						e.Handled = true;
					}
				}
			}
			else
			{
				// Plain arrows are left to the list to move the selection, after scrolling the
				// current selection into view.
				if ((e.Key == Key.Down) || (e.Key == Key.Up))
				{
					LibraryListView.ScrollIntoView(LibraryListView.SelectedItem);
					return;
				}
				else if (e.Key == Key.Delete)
				{
					// Delete during a name edit belongs to the text box.
					if (_EditInProgress)
					{
						return;
					}
					_ControlApp.KeyboardDeleteFromList();
					e.Handled = true;  // suppress windows control key handling...
				}
				// every other possibility left unhandled...
			}
		}


		// manage multiselection
		private void ListView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// With several rows selected, a plain press on a selected row is swallowed so the
			// selection survives to start a multi-row drag; ListView_PreviewMouseUp then narrows
			// it if no drag follows. Ctrl presses are always swallowed, and the toggle happens on
			// release instead.
			var view = sender as ListView;
			if ((view != null) && (Keyboard.Modifiers == ModifierKeys.None))
			{
				if (view.SelectedItems.Count > 1)
				{
					// Find the item under the mouse-point.
					ListViewItem li = FindFirstAncestorOfType<ListViewItem>((DependencyObject)e.OriginalSource);
					if (li != null)
					{
						e.Handled = li.IsSelected;
					}
				}
			}
			else if (Keyboard.Modifiers == ModifierKeys.Control)
			{
				e.Handled = true;
			}
		}


		private void ListView_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			var view = sender as ListView;
			if (view == null)
			{
				return;
			}

			var li = FindFirstAncestorOfType<ListViewItem>((DependencyObject)e.OriginalSource);
			if (li == null)
			{
				return;
			}

			var p = view.ItemContainerGenerator.ItemFromContainer(li) as Patch;
			if (p == null)
			{
				return;
			}

			// A plain release with several rows selected narrows the selection to the released
			// row, and a Ctrl release toggles that row in or out.
			if (Keyboard.Modifiers == ModifierKeys.None)
			{
				if (view.SelectedItems.Count > 1)
				{
					view.SelectedItems.Clear();
					view.SelectedItem = p;
				}
			}
			else if ((Keyboard.Modifiers == ModifierKeys.Control) && (e.LeftButton == MouseButtonState.Released))
			{
				if (view.SelectedItems.Contains(p))
				{
					view.SelectedItems.Remove(p);
				}
				else
				{
					view.SelectedItems.Add(p);
				}
			}
		}

		/// <summary>
		/// Window-relative point of the last press in the list or tree; a drag starts once the
		/// pointer has moved the system drag distance from it.
		/// </summary>
		Point _DragStartPoint;

		/// <summary>
		/// Clears the drag source so that no earlier list drag is taken as current, and marks right
		/// presses handled.
		/// </summary>
		private void ListView_MouseDown(object sender, MouseButtonEventArgs e)
		{
			_DragStartPoint = e.GetPosition(null);
			_ListViewDragSourceFolder = null;
			if (e.RightButton == MouseButtonState.Pressed)
			{
				e.Handled = true;
			}
		}


		/// <summary>
		/// Starts a list drag when the pointer has moved far enough with the left button down, at
		/// least one row selected and no edit or transfer running. The data carries the selected
		/// patches in a private format for drops inside the app, and a sysex file path for drops
		/// outside it.
		/// </summary>
		private void ListView_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton != MouseButtonState.Pressed || _EditInProgress || LibraryListView.SelectedItems.Count < 1 || _GenCatEditInProgress || _ControlApp.ComThreadActive)
			{
				return;
			}
			if (IsSignificantMovement(_DragStartPoint, e))
			{
				_ListViewDragSourceFolder = _ControlApp.GetCurrentAssetSet();
				ListViewItem item = FindFirstAncestorOfType<ListViewItem>((DependencyObject)e.OriginalSource);
				if (item != null)
				{
					List<Patch> patchList = new List<Patch>();
					foreach (object lvi in LibraryListView.SelectedItems)
					{
						patchList.Add((Patch)lvi);
					}

					// Patches can always be copied, and they can also be moved unless the source
					// asset is a bank.
					DragDropEffects mode = DragDropEffects.Copy;
					if (_ListViewDragSourceFolder.Type != AssetType.Bank)
					{
						mode |= DragDropEffects.Move;
					}

					DataObject data = new DataObject("ListPatchItems", patchList);

					// pass the dragged item to an ancillary mechanism which exports the sysex and returns
					// the path where it was saved for passing to the drag operation
					var FileNames = new string[1];
					// The sysex file is written now, before DoDragDrop starts, so it already
					// exists whatever the drop target turns out to be.
					FileNames[0] = CreateTempFileForDrag(patchList, _ControlApp.GenerateSysexFileNameFromSelection());
					data.SetData(DataFormats.FileDrop, FileNames);

					try
					{
						_DragInProgress = true;
						_ListDragCurrentFX = DragDropEffects.None;
						LibraryListView.AllowDrop = true;
						// DoDragDrop blocks until the drop or cancel, so _DragInProgress covers
						// the whole drag; finally clears the source folder even if the call
						// throws.
						DragDrop.DoDragDrop(item, data, mode);
						_DragInProgress = false;
						RemoveListViewDragAdorner();
					}
					finally
					{
						_ListViewDragSourceFolder = null;
					}
				}
			}
		}


		/// <summary>
		/// Handles three payloads. Patches from the list go to the app with the row index under the
		/// pointer, -1 when no row is hit. A tree node is ignored here. Files are handled one by
		/// one: .syx through the app, .nun read as XML by SLDataManager with each patch added with
		/// a null parent, and the assets are refreshed after each file.
		/// </summary>
		private void ListView_Drop(object sender, DragEventArgs e)
		{
			if (_EditInProgress || _ControlApp.ComThreadActive)
			{
				return;
			}

			if (e.Data.GetDataPresent("ListPatchItems"))
			{
				var view = sender as ListView;
				if (view != null)
				{
					int index = GetListIndex(e.GetPosition);

					// cast and push in... if we're here, we're insert with destination.
					List<Patch> pl = e.Data.GetData("ListPatchItems") as List<Patch>;

					_ControlApp.PatchListDrop(index, ref pl);
				}
			}
			else if (e.Data.GetDataPresent("AssetNode"))
			{
				return; // nothing to do here...
			}
			else if (e.Data.GetDataPresent("FileDrop"))
			{
				var FileNames = (string[])(e.Data.GetData("FileDrop"));
				foreach (String n in FileNames)
				{
					// is this a midi file?
					if (n.EndsWith(".syx"))
					{
						List<Patch> plist;
						if (_ControlApp.GetPatchListFromSysExFile(n, out plist) && (plist.Count > 0))
						{
							int i = GetListIndex(e.GetPosition);
							_ControlApp.DropSysexPatches(i, ref plist, 0);
						}
					}
					// SLDataManager has been extended to read XML files as well as Zip files,
					else if (n.EndsWith(".nun"))
					{
						List<Patch> plist = SLDataManager.GetPatchesFromXmlFile(n);
						if (plist.Count > 0)
						{
							foreach (Patch p in plist)
							{
								_ControlApp.AddAssetToAssetList(null, p);
							}
						}
					}
					_ControlApp.RefreshAssets();
				}
			}
		}


		/// <summary>
		/// Scrolls during a drag: within 5 units of the bottom edge the next row is brought into
		/// view, and within 30 units of the top the previous one. Example: the pointer 3 units
		/// above the bottom over row 10 brings row 11 into view. Nothing scrolls when no row is
		/// under the pointer.
		/// </summary>
		private void MaybeListScroll(DragEventArgs e)
		{
			// z-order is such that we don't need to check row, column coordinates
			Point p = e.GetPosition(LibraryListView);
			double height = LibraryListView.RenderSize.Height;
			int offset = 0;
			if (p.Y > (height - 5))
			{
				offset = 1;
			}
			else if (p.Y < 30)
			{
				offset = -1;
			}
			else
			{
				return;
			}
			// bounds check on index first
			int i = GetListIndex(e.GetPosition);
			if (i >= 0)
			{
				i += offset;
				if ((i >= 0) && (i < LibraryListView.Items.Count))
				{
					// indices are contiguous since we're using the list view item, and not a container which holds 3 of them
					ListViewItem lvi = null;
					lvi = LibraryListView.ItemContainerGenerator.ContainerFromIndex(i) as ListViewItem;
					if (lvi != null)
					{
						lvi.BringIntoView();
					}
				}
			}
		}


		/// <summary>
		/// Sets the effect on the event and records it in _ListDragCurrentFX.
		/// </summary>
		private void SetDragEffect(ref DragEventArgs dea, DragDropEffects dde)
		{
			dea.Effects = dde;
			fxCount++;
			_ListDragCurrentFX = dde;
		}


		/// <summary>
		/// Decides a patch drag over the shown asset. The asset must accept contents, be unlocked
		/// and not be the grab depot, and no transfer may run. Within the same asset only a bank
		/// allows a move; a drag from the grab depot is a move, and one from another bank is a
		/// copy. A drag from another folder into a different asset stays None.
		/// </summary>
		private void ListView_SetPatchDropMode(AssetNode cas, object sender, DragEventArgs e)
		{
			DragDropEffects res = DragDropEffects.None;

			// base case... cannot drag onto a folder with disabled moves
			if (cas.CanAddContents && !cas.Locked && !cas.IsGrabDepot && !_ControlApp.ComThreadActive)
			{
				// are we dragging within the same asset...
				if (cas.Equals(_ListViewDragSourceFolder))
				{
					if (cas.Type == AssetType.Bank)
					{
						res = DragDropEffects.Move;
					}
					// else rearrange.. restricted to disallow folder - bank shuffle
				}
				else if (_ListViewDragSourceFolder.IsGrabDepot)
				{
					res = DragDropEffects.Move;  // ie. move-dump when not in same asset
				}
				else if (_ListViewDragSourceFolder.Type == AssetType.Bank)
				{
					res = DragDropEffects.Copy;
				}
			}
			SetDragEffect(ref e, res);
		}


		/// <summary>
		/// A dragged tree item is accepted as a copy only when the list's asset can take contents
		/// and the item is a terminal node that holds patches.
		/// </summary>
		private void ListView_SetFolderDropMode(AssetNode cas, object sender, DragEventArgs e)
		{
			DragDropEffects res = DragDropEffects.None;
			if (cas.CanModifyContents && cas.CanAddContents && !_ControlApp.ComThreadActive)
			{
				TreeViewItem tvi = e.OriginalSource as TreeViewItem;
				if (tvi != null)
				{
					uint tag = (uint)(tvi.Tag);
					AssetNode node = _ControlApp.FindAssetByTag(tag);
					if (node.IsTerminal && (node.Patches.Count > 0))
					{
						res = DragDropEffects.Copy;
					}
				}
			}
			SetDragEffect(ref e, res);
		}


		/// <summary>
		/// Starts at None and upgrades to Copy only for exactly one .syx file dropped into an asset
		/// that accepts contents.
		/// </summary>
		private void ListView_SetFileDropMode(AssetNode cas, object sender, DragEventArgs e)
		{
			// the simple cases...
			SetDragEffect(ref e, DragDropEffects.None);

			// only allow SysEx into asset node capable of modifying contents
			// at the moment, there are some limitations to using the clipboard, which
			// require a custom solution in Metadata files, so sysex files only. Other options
			// are via ctrl+v, or menu.
			if (cas.CanAddContents && !_ControlApp.ComThreadActive)
			{
				string[] FileNames = (string[])(e.Data.GetData("FileDrop"));

				// for now only allow a single filename to be dragged in.
				if ((FileNames.Count() == 1) && (FileNames[0].EndsWith(".syx")))
				{
					SetDragEffect(ref e, DragDropEffects.Copy);
				}
			}
		}


		/// <summary>
		/// Picks the marker to draw. Banks and device banks show an overwrite box for patches from
		/// elsewhere and an insertion line for a reorder within themselves, and folders always show
		/// an insertion line. Drags from outside the list and refused drags get no marker.
		/// </summary>
		ListDropMode GetListDropStyle(AssetNode cas, object sender, DragEventArgs e)
		{
			ListDropMode mode = ListDropMode.None;

			if (e.Effects != DragDropEffects.None)
			{
				if (_ListViewDragSourceFolder != null)
				{
					if ((cas is BankNode) || (cas is DeviceNode))
					{
						if (_ListViewDragSourceFolder.Equals(cas))
						{
							mode = ListDropMode.Insert;
						}
						else
						{
							mode = ListDropMode.Overwrite;
						}
					}
					else if (cas is FolderNode)
					{
						mode = ListDropMode.Insert;
					}
				}
			}
			return mode;
		}

		enum ListViewHandlerMode
		{
			SelectGenCat,
			EditName,
			Default
		};

		enum ListDropMode
		{
			Insert,
			Overwrite,
			None
		}

		/// <summary>
		/// Detaches whichever marker type is current; with none showing it only clears the field.
		/// </summary>
		private void RemoveListViewDragAdorner()
		{
			// Function to encapsulate what does in essence a scope lock over handling the target listscrollviewer adorners
			if (_ListViewAdorner is OverwriteAdorner)
			{
				(_ListViewAdorner as OverwriteAdorner).Detach();
			}
			else if (_ListViewAdorner is InsertionAdorner)
			{
				(_ListViewAdorner as InsertionAdorner).Detach();
			}
			_ListViewAdorner = null;
		}


		/// <summary>
		/// Marks the row of the patch the synth is playing, taking the mark off the previous row.
		/// A patch with no row in the list gets no mark.
		/// </summary>
		public void SetActivePatchAdorner(Patch p)
		{
			if (_CurrentKeyboardAdorner != null)
			{
				_CurrentKeyboardAdorner.Detach();
				_CurrentKeyboardAdorner = null;
			}
			// Rows that have not been generated have no container, so no mark is made now;
			// LibraryListRowsGenerated applies it once the rows exist.
			ListViewItem row = (p == null) ? null : LibraryListView.ItemContainerGenerator.ContainerFromItem(p) as ListViewItem;
			AdornerLayer layer = (row == null) ? null : AdornerLayer.GetAdornerLayer(row);
			if (layer != null)
			{
				_CurrentKeyboardAdorner = new SyncedPatchAdorner(row, layer);
			}
		}


		/// <summary>
		/// The row's top in list coordinates is the pointer's list Y minus its Y inside the row,
		/// and the line goes at the row's top or bottom edge depending on which half holds the
		/// pointer. Example: a row 20 high, list Y 130 and row Y 14 give a top of 116, and since 14
		/// &gt; 10 the line goes at 136. With no row the point stays at (0, 0).
		/// </summary>
		private Point CalculateListInsertAdornerPosition(ListViewItem lvi, DragEventArgs e)
		{
			Point adornerPosition = new Point();
			if (lvi != null)
			{
				// Get the rectangle surrounding the insertion point within the listview
				Point currPos = e.GetPosition(LibraryListView);
				Point itemPos = e.GetPosition(lvi);
				adornerPosition.Y = currPos.Y - itemPos.Y;
				double halfHeight = lvi.RenderSize.Height / 2;

				// set the Y coordinate according to the nearest half
				if (itemPos.Y > halfHeight)
				{
					adornerPosition.Y += lvi.RenderSize.Height;
				}
			}
			return adornerPosition;
		}


		/// <summary>
		/// The box covers the whole hovered row, with its top found as in the insert case and its
		/// height taken from the row; with no row it uses top 0 and height 11.
		/// </summary>
		void CalculateListOverwriteAdornerPosition(ListViewItem lvi, DragEventArgs e, out double Y, out double H)
		{
			// for now, the rectangle fills the area.
			double y = 0;
			double h = 11;
			if (lvi != null)
			{
				// Get the rectangle surrounding the insertion point within the listview
				Point currPos = e.GetPosition(LibraryListView);
				Point itemPos = e.GetPosition(lvi);
				y = currPos.Y - itemPos.Y;
				h = lvi.RenderSize.Height;
			}
			Y = y; H = h;
		}


		/// <summary>
		/// Chooses the rule by payload format, checking the private patch list first; a payload
		/// with none of the three formats leaves Effects unchanged.
		/// </summary>
		private void ListView_SetDropMode(AssetNode cas, object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent("ListPatchItems"))
			{
				ListView_SetPatchDropMode(cas, sender, e);
			}
			else if (e.Data.GetDataPresent("TreeViewItem"))
			{
				ListView_SetFolderDropMode(cas, sender, e);
			}
			else if (e.Data.GetDataPresent("FileDrop"))
			{
				ListView_SetFileDropMode(cas, sender, e);
			}
		}


		private ListViewItem ListSenderToListViewItem(object sender, DragEventArgs e)
		{
			ListViewItem lvi = null;

			// Find the list index at the drag location
			int index = GetListIndex(e.GetPosition);
			if (index >= 0)
			{
				lvi = LibraryListView.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
			}
			return lvi;
		}


		/// <summary>
		/// Over empty space, drops on the grab depot or on locked or read-only assets are refused
		/// and other assets keep the default effect. Over a row, the grab depot always refuses.
		/// Otherwise the effect is set and, if a marker applies, an insertion or overwrite adorner
		/// is created once; DragOver does not move it.
		/// </summary>
		private void ListView_DragEnter(object sender, DragEventArgs e)
		{
			AssetNode cas = _ControlApp.GetCurrentAssetSet();

			// Find the list index at the drag location
			ListViewItem lvi = ListSenderToListViewItem(sender, e);

			// check if this is a null space drag target..., that's not for insertion/choosing, so we want rejection
			if (lvi == null)
			{
				// deny where this is not valid for drop targets
				if (cas.IsGrabDepot || cas.Locked || !cas.CanModifyContents)
				{
					e.Effects = DragDropEffects.None;
					e.Handled = true;
				}
				return;
			}
			// reject any drop on grab depot
			else if (cas.IsGrabDepot)
			{
				e.Effects = DragDropEffects.None;
				e.Handled = true;
				return;
			}

			ListView_SetDropMode(cas, sender, e);
			ListDropMode ldm = GetListDropStyle(cas, sender, e);

			// add an overlay which attracts/repels according to context
			if (ldm != ListDropMode.None)
			{
				//Get the adorner layer
				AdornerLayer layer = AdornerLayer.GetAdornerLayer(LibraryListView);
				Point Pos;
				double Y, H;
				switch (ldm)
				{
				case ListDropMode.Insert:
					Pos = CalculateListInsertAdornerPosition(lvi, e);
					_ListViewAdorner = new InsertionAdorner(LibraryListView, layer, Pos);
					break;
				case ListDropMode.Overwrite:
					CalculateListOverwriteAdornerPosition(lvi, e, out Y, out H);
					_ListViewAdorner = new OverwriteAdorner(LibraryListView, layer, Y, H);
					break;
				default:
					break;
				}
			}
			e.Handled = true;
		}


		private void ListView_DragLeave(object sender, DragEventArgs e)
		{
			RemoveListViewDragAdorner();
			e.Handled = true;
		}


		/// <summary>
		/// Scrolls first, then recomputes the effect only when no marker exists, for example when
		/// the drag entered over empty space; with a marker, the effect chosen on entry stands.
		/// </summary>
		private void ListView_DragOver(object sender, DragEventArgs e)
		{
			MaybeListScroll(e);
			if (_ListViewAdorner == null) // can happen with later entries...
			{
				// Find the list index at the drag location
				AssetNode cas = _ControlApp.GetCurrentAssetSet();
				ListViewItem lvi = ListSenderToListViewItem(sender, e);

				if (lvi == null) // check if this is a null space drag target..., that's not for insertion/choosing, so we want rejection
				{
					if (cas.IsGrabDepot)
					{
						e.Effects = DragDropEffects.None;
						e.Handled = true;
					}
					return;
				}

				ListView_SetDropMode(cas, sender, e);
			}

			e.Handled = true;
		}


		/// <summary>
		/// Copy and Move use the system cursors; any other effect over a marker shows a plain
		/// arrow.
		/// </summary>
		private void ListView_DragFeedback(object sender, GiveFeedbackEventArgs e)
		{
			if ((e.Effects == DragDropEffects.Copy) || (e.Effects == DragDropEffects.Move))
			{
				e.UseDefaultCursors = true;
			}
			else if (_ListViewAdorner != null)
			{
				Mouse.SetCursor(Cursors.Arrow);
			}
			else
			{
				e.UseDefaultCursors = true;
			}
			e.Handled = true;
		}


		/// <summary>
		/// Registered in Window_Loaded for every Thumb drag in the window, but it acts only on
		/// thumbs inside a GridViewColumnHeader, setting the column back to _MinColumnWidth when it
		/// is dragged narrower.
		/// </summary>
		private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			// impose robustness requirement
			Thumb thumb = e.OriginalSource as Thumb;
			GridViewColumnHeader gvh = thumb.TemplatedParent as GridViewColumnHeader;
			if (gvh != null)
			{
				if (gvh.Column.ActualWidth < _MinColumnWidth)
				{
					gvh.Column.Width = _MinColumnWidth;
				}
			}
		}


		// Library Tree Section
		public void CancelTreeNameEdit()
		{
			// Ends a tree edit by committing it: a changed name is sent to the app as a rename
			// before the state is cleared, so CancelAllEdits keeps tree renames.
			if (_current_tree_edit_item != null)
			{
				_current_tree_edit_item.EndEdit();
				if (_current_tree_edit_item.HeaderText != _current_tree_edit_item.EditText)
				{
					AssetNode node = _ControlApp.FindAssetByTag((uint)_current_tree_edit_item.Tag);
					_ControlApp.RenameNode(node, _current_tree_edit_item.EditText);
				}
				_tree_edit_in_progress = false;
				_current_tree_edit_item = null;
			}
		}


		/// <summary>
		/// A Start for the item already being edited is ignored; any other Start closes open edits
		/// first, which commits any other tree rename, and then puts this item into edit mode. End
		/// commits a changed name the same way CancelTreeNameEdit does.
		/// </summary>
		public void TreeEditCallback(object sender, IconTreeViewItem.TreeEditArg arg)
		{
			// item being edited
			IconTreeViewItem item = sender as IconTreeViewItem;

			if (arg == IconTreeViewItem.TreeEditArg.Start)
			{
				// if we're already editing this item, leave it at that...
				if (_tree_edit_in_progress && (_current_tree_edit_item == item))
				{
					return;
				}
				// cancel general editing...
				if (_EditInProgress)
				{
					CancelAllEdits(); // possibles: gencat and others
				}
				_tree_edit_in_progress = true;
				_current_tree_edit_item = item;
				item.StartEdit();

			}
			else if (arg == IconTreeViewItem.TreeEditArg.End)
			{
				item.EndEdit();
				_tree_edit_in_progress = false;
				_current_tree_edit_item = null;
				if (item.HeaderText != item.EditText)
				{
					AssetNode node = _ControlApp.FindAssetByTag((uint)item.Tag);
					_ControlApp.RenameNode(node, item.EditText);
				}
			}
		}


		private void LibraryTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			IconTreeViewItem item = e.NewValue as IconTreeViewItem;
			// Note that we cannot use SelectedItem binding due to the TreeView design, and we want the asset node to
			// encapsulate most of the functionality of passing context to the application here to select, load, refresh, clear, save.
			// all in all, it means rather less manipulation of the view from the app as well...
			// A cleared selection selects no asset.
			if (item != null)
				_ControlApp.TreeSelectionChanged((uint)(item.Tag));
			// Menu states are refreshed even when the selection was cleared.
			UpdateMenuStates();
		}


		/// <summary>
		/// Tags for tree menu items; the four bank ids belong to items placed under Send to Synth.
		/// </summary>
		enum TreeMenuId
		{
			ExportSysex,
			ImportSysex,
			ResetBank,
			SendToDevice,
			SyncToDevice,
			CreateFolder,
			CreateBank,
			Delete,
			Cut,
			Copy,
			Paste,
			Rename,
			BankA,
			BankB,
			BankC,
			BankD
		}


		/// <summary>
		/// Tree items act when the menu closes, not when clicked, because the click handler only
		/// records the item. Send to Synth gets no click handler, so only its Bank-A to Bank-D
		/// children record a choice. Sub-items must be added after their parent, because
		/// AddTreeSubMenuItem looks the parent up among the items already added.
		/// </summary>
		private void CreateLibraryTreeContextMenu()
		{
			LibraryTreeMenu.Opened += LibraryTreeMenu_Opened;
			LibraryTreeMenu.Closed += LibraryTreeMenu_Closed;
			LibraryTreeMenu.Items.Clear();

			MouseEventHandler enter = null;
			MouseEventHandler leave = LibraryTreeMenuItem_MouseLeave;
			RoutedEventHandler click = LibraryTreeMenuItem_Click;

			// Note that these tags MUST correspond to the integer or
			// the TreeMenuId members due to the way the checks are done...
			AddTreeMenuItem(LibraryTreeMenu, "Copy", TreeMenuId.Copy, enter, leave, click);
			AddTreeMenuItem(LibraryTreeMenu, "Cut", TreeMenuId.Cut, enter, leave, click);
			AddTreeMenuItem(LibraryTreeMenu, "Paste", TreeMenuId.Paste, enter, leave, click);
			AddTreeMenuItem(LibraryTreeMenu, "Rename", TreeMenuId.Rename, enter, leave, click);
			AddTreeMenuItem(LibraryTreeMenu, "Delete", TreeMenuId.Delete, enter, leave, click);
			LibraryTreeMenu.Items.Add(new Separator());
			AddTreeMenuItem(LibraryTreeMenu, "Create Folder", TreeMenuId.CreateFolder, enter, leave, click);
			AddTreeMenuItem(LibraryTreeMenu, "Create Bank", TreeMenuId.CreateBank, enter, leave, click);
			LibraryTreeMenu.Items.Add(new Separator());
			AddTreeMenuItem(LibraryTreeMenu, "Reset Bank", TreeMenuId.ResetBank, enter, leave, click);
			AddTreeMenuItem(LibraryTreeMenu, "Send to Synth", TreeMenuId.SendToDevice, enter, leave, null);
			LibraryTreeMenu.Items.Add(new Separator());
			AddTreeSubMenuItem(LibraryTreeMenu, TreeMenuId.SendToDevice, TreeMenuId.BankA, "Bank-A", enter, leave, click);
			AddTreeSubMenuItem(LibraryTreeMenu, TreeMenuId.SendToDevice, TreeMenuId.BankB, "Bank-B", enter, leave, click);
			AddTreeSubMenuItem(LibraryTreeMenu, TreeMenuId.SendToDevice, TreeMenuId.BankC, "Bank-C", enter, leave, click);
			AddTreeSubMenuItem(LibraryTreeMenu, TreeMenuId.SendToDevice, TreeMenuId.BankD, "Bank-D", enter, leave, click);
			AddTreeMenuItem(LibraryTreeMenu, "Export SysEx", TreeMenuId.ExportSysex, enter, leave, click);
			AddTreeMenuItem(LibraryTreeMenu, "Import SysEx", TreeMenuId.ImportSysex, enter, leave, click);
		}


		/// <summary>
		/// Only remembers the item; LibraryTreeMenu_Closed carries out its action.
		/// </summary>
		private void LibraryTreeMenuItem_Click(object sender, RoutedEventArgs e)
		{
			MenuItem mi = sender as MenuItem;
			_CurrentLibraryTreeMenuItem = mi;
		}


		/// <summary>
		/// Leaving an item forgets it, so a menu closed with no item recorded runs nothing.
		/// </summary>
		private void LibraryTreeMenuItem_MouseLeave(object sender, MouseEventArgs e)
		{
			_CurrentLibraryTreeMenuItem = null;
		}


		/// <summary>
		/// Every item starts disabled and is enabled again from the selected node; with no selected
		/// node, or one the app cannot find, all items stay disabled. During a transfer only Copy
		/// and Export can be enabled. A bank can be created only under an empty node that accepts
		/// contents and is not itself a bank.
		/// </summary>
		private void LibraryTreeMenu_Opened(object sender, RoutedEventArgs e)
		{
			_CurrentLibraryTreeMenuItem = null;
			_LibraryTreeMenuVisible = true;

			foreach (object o in LibraryTreeMenu.Items)
			{
				if (!(o is Separator))
				{
					((MenuItem)o).IsEnabled = false;
				}
			}

			IconTreeViewItem item = LibraryTreeView.SelectedItem as IconTreeViewItem;
			if (item != null)
			{
				AssetNode node = _ControlApp.FindAssetByTag((uint)(item.Tag));
				if (node != null)
				{
					if (_ControlApp.ComThreadActive)
					{
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.Copy, _ControlApp.CanCopySelectedNode());
						// Export is offered for any node with patches, and for the synth node even
						// when it is empty.
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.ExportSysex, (node.Patches.Count > 0) || (node is SynthNode));
					}
					else
					{
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.CreateBank, (node.Patches.Count == 0) && node.CanAddContents && (node.Type != AssetType.Bank));
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.CreateFolder, node.CanAddContents && (node.Type != AssetType.Bank));
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.SendToDevice, _ControlApp.IsConnectedToDevice() && (node is BankNode));
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.Copy, _ControlApp.CanCopySelectedNode());
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.Cut, _ControlApp.CanCutSelectedNode());
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.Paste, _ControlApp.CanPasteSelection());
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.Rename, node.CanModify);
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.Delete, _ControlApp.CanDeleteSelectedNode());
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.ResetBank, (node.Type == AssetType.Bank) && !node.Locked);
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.ExportSysex, (node.Patches.Count > 0) || (node is SynthNode));
						EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.ImportSysex, node.CanAddContents);
					}
				}
			}
		}


		private void LibraryTreeMenu_Closed(object sender, RoutedEventArgs e)
		{
			// Runs the action for the item recorded by click. The parent Send to Synth
			// item carries SendToDevice and falls to default, so only a bank entry sends.
			MenuItem mi = _CurrentLibraryTreeMenuItem;
			if (mi != null)
			{
				TreeMenuId id = (TreeMenuId)(mi.Tag);

				switch (id)
				{
				case TreeMenuId.ExportSysex:
					_ControlApp.ExportTreeToSysex();
					break;
				case TreeMenuId.ImportSysex:
					_ControlApp.ImportSysexToFolder(0);
					break;
				case TreeMenuId.ResetBank:
					_ControlApp.ResetBank();
					break;
				// The bank entries A to D send to device banks 1 to 4, the same numbers
				// UpdatePatchSelection shows as those letters.
				case TreeMenuId.BankA:
					_ControlApp.SendBankToDevice(1);
					break;
				case TreeMenuId.BankB:
					_ControlApp.SendBankToDevice(2);
					break;
				case TreeMenuId.BankC:
					_ControlApp.SendBankToDevice(3);
					break;
				case TreeMenuId.BankD:
					_ControlApp.SendBankToDevice(4);
					break;

				// folder create functions..
				case TreeMenuId.CreateBank:
					_ControlApp.CreateNewBank();
					break;
				case TreeMenuId.CreateFolder:
					_ControlApp.CreateNewFolder();
					break;
				case TreeMenuId.Cut:
					_ControlApp.CutSelectedNode();
					break;
				case TreeMenuId.Copy:
					_ControlApp.CopySelectedNode();
					break;
				case TreeMenuId.Paste:
					_ControlApp.Paste(ListViewHasFocus());
					break;
				case TreeMenuId.Rename:
					_ControlApp.RenameSelectedNode();
					break;
				case TreeMenuId.Delete:
					_ControlApp.DeleteSelectedNode();
					break;
				default:
					break;
				}
			}
			e.Handled = true;
			_LibraryTreeMenuVisible = false;
		}


		private void TreeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// select the item under the cursor before the context menu opens
			var over = Mouse.DirectlyOver as UIElement;
			if (over != null)
			{
				IconTreeViewItem tvi = FindFirstAncestorOfType<IconTreeViewItem>(over);
				if (tvi != null)
				{
					tvi.IsSelected = true;
				}
			}
		}


		/// <summary>
		/// Delete during a tree name edit is left to the edit box.
		/// </summary>
		private void TreeView_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				if (_EditInProgress)
				{
					return;
				}

				_ControlApp.KeyboardDeleteFromTree();
				e.Handled = true;  // suppress windows control key handling...
			}
			// every other possibility left unhandled...
		}


		/// <summary>
		/// Records where a press in the tree started and which item it hit; a press on empty space
		/// records null, so no drag can start from it.
		/// </summary>
		private void TreeView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			_DragStartPoint = e.GetPosition(null);
			_TreeViewDragStartItem = FindFirstAncestorOfType<IconTreeViewItem>((DependencyObject)e.OriginalSource);
		}


		private void TreeView_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
		}


		/// <summary>
		/// Drags the node under the original press, not the one under the pointer now. The payload
		/// carries the AssetNode and a sysex file of its patches for drops outside the app, and the
		/// app decides whether the drag allows nothing, copy only, or copy and move.
		/// </summary>
		private void TreeView_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton != MouseButtonState.Pressed || _LibraryTreeMenuVisible || _ControlApp.ComThreadActive)
			{
				return;
			}
			if (IsSignificantMovement(_DragStartPoint, e))
			{
				if (_TreeViewDragStartItem == null)
				{
					return;
				}
				uint tag = (uint)(_TreeViewDragStartItem.Tag);
				AssetNode node = _ControlApp.FindAssetByTag(tag);
				DataObject data = new DataObject("AssetNode", node);

				var DropList = new System.Collections.Specialized.StringCollection();
				DropList.Add(CreateTempFileForDrag(node.Patches, _ControlApp.GenerateSysexFileNameFromTree(_TreeViewDragStartItem)));
				data.SetFileDropList(DropList);

				LibraryTreeView.AllowDrop = true;

				DragDropEffects mode;
				if (!_ControlApp.CanDragAssetNode(node))
				{
					mode = DragDropEffects.None;
				}
				else if (!_ControlApp.CanMoveTreeSelection(node))
				{
					mode = DragDropEffects.Copy;
				}
				else
				{
					mode = DragDropEffects.Copy | DragDropEffects.Move;
				}

				// handle both internal and external drag cases
				try
				{
					// Any exception from the drag loop is written to the console and the drag
					// ends.
					DragDrop.DoDragDrop(_TreeViewDragStartItem, data, mode);
				}
				catch (Exception excep)
				{
					Console.WriteLine("System Exception in drag op: {0}", excep.Message);
				}
			}
		}


		/// <summary>
		/// Shared by tree DragEnter and DragOver, so the effect follows the item under the pointer
		/// as it moves. Locked nodes, the grab node and a busy comms thread refuse everything, and
		/// dropped files are always offered as a copy, their type being checked only on drop.
		/// </summary>
		private void SetDragDropEffectsFromDragEvent(DragEventArgs e)
		{
			// a simpler task...
			IconTreeViewItem item = FindTreeViewItemUnderMouse(LibraryTreeView.Items, e.GetPosition);
			DragDropEffects effects = DragDropEffects.None;

			if (item != null && !_ControlApp.ComThreadActive)
			{
				AssetNode destNode = _ControlApp.FindAssetByTag((uint)(item.Tag));
				if (destNode.Locked || (destNode is GrabNode))
				{
					effects = DragDropEffects.None; // droppings on locked nodes...
				}
				else if (e.Data.GetDataPresent("AssetNode"))
				{
					AssetNode sourceNode = e.Data.GetData("AssetNode") as AssetNode;

					// first line of runtests... cannot drag TO Absolute root
					if (!App.CanDropOnNode(destNode, sourceNode, false))
					{
						effects = DragDropEffects.None;
					}
					// various restrictions on moving banks
					else if (App.CanMoveNodeOnNode(destNode, sourceNode)) // move
					{
						effects = DragDropEffects.Move;
						// Holding Ctrl turns an allowed move into a copy.
						if (Keyboard.Modifiers == ModifierKeys.Control)
						{
							effects = DragDropEffects.Copy;
						}
					}
					else // only copy
					{
						effects = DragDropEffects.Copy;
					}
				}
				else if (e.Data.GetDataPresent("ListPatchItems"))
				{
					// operating here based on the conditions under which the patch list drop will be accepted.
					if (!destNode.Locked && destNode.CanAddContents)
					{
						// Patch drags move when the source allowed Move and Ctrl is not held; a
						// drag from a bank never allows Move, so it always copies.
						if (((e.AllowedEffects & DragDropEffects.Move) != 0) && (Keyboard.Modifiers != ModifierKeys.Control))
						{
							effects = DragDropEffects.Move;
						}
						else
						{
							effects = DragDropEffects.Copy;
						}
					}
					else
					{
						effects = DragDropEffects.None;
					}
				}
				else if (e.Data.GetDataPresent("FileDrop"))
				{
					// only ever copy...
					effects = DragDropEffects.Copy;
				}
				else
				{
					effects = DragDropEffects.None;
				}
			}
			e.Effects = effects;
		}


		private void TreeView_DragEnter(object sender, DragEventArgs e)
		{
			SetDragDropEffectsFromDragEvent(e);
			e.Handled = true;
		}


		private void TreeView_DragOver(object sender, DragEventArgs e)
		{
			SetDragDropEffectsFromDragEvent(e);
			e.Handled = true;
		}


		/// <summary>
		/// The drop goes to the item under the pointer; empty space or a busy comms thread ignores
		/// it. For each dropped file the target node is selected again so the list shows its new
		/// contents, even when the file is not .syx and was skipped.
		/// </summary>
		private void TreeView_Drop(object sender, DragEventArgs e)
		{
			_TreeViewDragStartItem = null;
			IconTreeViewItem dest = FindTreeViewItemUnderMouse(LibraryTreeView.Items, new GetPositionDelegate(e.GetPosition));
			if ((dest == null) || _ControlApp.ComThreadActive)
			{
				return;
			}
			if (e.Data.GetDataPresent("ListPatchItems"))
			{
				List<Patch> plist = e.Data.GetData("ListPatchItems") as List<Patch>;
				_ControlApp.DropPatchlistOnAssetNode(plist, (uint)(dest.Tag));
			}
			else if (e.Data.GetDataPresent("AssetNode"))
			{
				object src = e.Data.GetData("AssetNode");
				_ControlApp.DropNodeOnNode(src as AssetNode, (uint)(dest.Tag));
			}
			else if (e.Data.GetDataPresent("FileDrop"))
			{
				var FileNames = (string[])(e.Data.GetData("FileDrop"));
				foreach (String n in FileNames)
				{
					// is this a midi file?
					if (n.EndsWith(".syx"))
					{
						List<Patch> plist;
						if (_ControlApp.GetPatchListFromSysExFile(n, out plist) && (plist.Count > 0))
						{
							// convert the patch list and pass. The Zero is a substitute for a real closest index,
							// which the app doesn't work out currently...
							_ControlApp.DropSysexPatches(0, ref plist, (uint)(dest.Tag));
						}
					}
					_ControlApp.TreeSelectionChanged((uint)(dest.Tag)); // refresh...
				}
			}
		}


		/// <summary>
		/// A ButtonSuspendTimer holds the up and down buttons for the given milliseconds; each call
		/// replaces the previous timer.
		/// </summary>
		private void SuspendUpDownButtons(int ms)
		{
			// suspend the control for a while, to avoid hammering

			List<Button> buttons = new List<Button>();
			buttons.Add(upButton);
			buttons.Add(downButton);

			ButSuspendTimer = new ButtonSuspendTimer(ms, buttons);
		}


		public void NIY(string what)
		{
			MessageBox.Show(what + " - not implemented yet");
		}


		/// <summary>
		/// A move counts as a drag when either axis reaches the system minimum drag distance.
		/// Example: with minimums of 4, a move of (3, 4) counts and (3, 3) does not.
		/// </summary>
		public static bool IsSignificantMovement(Point start, MouseEventArgs e)
		{
			Point end = e.GetPosition(null);
			Vector diff = start - end;

			double hd = Math.Abs(diff.X);
			double vd = Math.Abs(diff.Y);

			if ((hd >= SystemParameters.MinimumHorizontalDragDistance) ||
				(vd >= SystemParameters.MinimumVerticalDragDistance))
			{
				return true;
			}
			return false;
		}


		/// <summary>
		/// Searches the visual tree depth-first with a stack instead of recursion, visiting each
		/// element's children last to first. Only FrameworkElements are followed, since Name
		/// belongs to them. Returns the first element of type T with that Name, or null.
		/// </summary>
		private static T FindDescendentByNameAndType<T>(string name, FrameworkElement root) where T : DependencyObject
		{
			// Define a stack for storing descendant elements
			var stack = new Stack<FrameworkElement>();
			// Add the root element to the stack
			stack.Push(root);
			// Iterate through the descendants of the root element until no elements are left
			// on the stack
			while (stack.Count > 0)
			{
				// Get the next element to search on the stack
				FrameworkElement element = stack.Pop();

				if ((element is T) && (element.Name == name))
				{
					return element as T;
				}

				// Get the number of children of the current element
				int childrenCount = VisualTreeHelper.GetChildrenCount(element);
				for (int i = 0; i < childrenCount; i++)
				{
					// Retrieve the child at the specified index
					DependencyObject child = VisualTreeHelper.GetChild(element, i);
					// If the current child is a FrameworkElement, add it to the stack
					if (child is FrameworkElement)
					{
						stack.Push((FrameworkElement)child);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Checks the element itself before its parents, so a hit directly on the wanted item
		/// returns that item; returns null when no ancestor matches.
		/// </summary>
		private static T FindFirstAncestorOfType<T>(DependencyObject current) where T : DependencyObject
		{
			do
			{
				if (current is T)
				{
					return (T)current;
 				}
				current = VisualTreeHelper.GetParent(current);
			} while (current != null);
			return null;
		}


		/// <summary>
		/// The Tag is stored as the boxed enum, and readers unbox it back to ListMenuId, so every
		/// item in this menu except separators must carry one.
		/// </summary>
		void AddListMenuItem(ContextMenu cmenu, string name, ListMenuId tag, MouseEventHandler enter, MouseEventHandler leave, RoutedEventHandler click)
		{
			// utility to add a menu item
			MenuItem mi = new MenuItem();
			mi.Header = name;
			mi.Tag = tag;
			if (enter != null)
			{
				mi.MouseEnter += enter;
			}
			if (leave != null)
			{
				mi.MouseLeave += leave;
			}
			mi.Click += click;
			cmenu.Items.Add(mi);
		}


		/// <summary>
		/// Separators fail the cast and are skipped, and only top-level items are searched.
		/// </summary>
		MenuItem FindListMenuItem(ContextMenu menu, ListMenuId tag)
		{
			foreach (object o in menu.Items)
			{
				MenuItem mi = o as MenuItem;
				if ((mi != null) && ((ListMenuId)(mi.Tag)) == tag)
				{
					return mi;
				}
			}
			return null;
		}


		void EnableListMenuItem(ContextMenu menu, ListMenuId id, bool enable)
		{
			MenuItem mi = FindListMenuItem(menu, id);
			if (mi != null)
			{
				mi.IsEnabled = enable;
			}
		}


		/// <summary>
		/// Returns the view indices of the selected items in SelectedItems order, together with the
		/// lowest and highest index. Example: rows 5, 2 and 9 selected give [5, 2, 9], lo 2 and hi
		/// 9. With no selection, lo and hi are -1 and the list is null.
		/// </summary>
		List<int> GetSelectedListIndices(ListView lv, out int lo, out int hi)
		{
			if (lv.SelectedItems.Count == 0)
			{
				lo = hi = -1;
				return null;
			}

			int low = Int32.MaxValue; int high = Int32.MinValue;
			List<int> ret = new List<int>();
			foreach (object o in lv.SelectedItems)
			{
				int index = lv.Items.IndexOf(o);
				low = Math.Min(low, index);
				high = Math.Max(high, index);
				ret.Add(index);
			}
			lo = low;
			hi = high;
			return ret;
		}


		/// <summary>
		/// Grab needs hardware and an idle comms thread. Up and down also need the active patch to
		/// be shown in the list: up is off on the first row and down on the last. Example: the
		/// active patch on row 0 of 5 enables down only.
		/// </summary>
		public void UpdateUpDownGrabButtonState()
		{
			bool up = false;
			bool down = false;
			bool grab = false;

			if (CInteropAccessor.Get().IsConnectedToHardware() && !_ControlApp.ComThreadActive)
			{
				grab = true;
				int index = 0;
				// never require connected to device for enabling, since we might activate a patch here
				foreach (Patch p in LibraryListView.Items)
				{
					if (p.IsActivePatch)
					{
						up = index > 0;
						down = index < LibraryListView.Items.Count - 1;
						break;
					}
					index++;
				}
			}
			upButton.IsEnabled = up;
			downButton.IsEnabled = down;
			grabButton.IsEnabled = grab;
		}


		/// <summary>
		/// Finds the active patch by scanning in view order, steps by dir, then scrolls to that
		/// neighbour, sends it to RAM and makes it active. If no patch is active the scan stops at
		/// Count, so -1 loads the last row and +1 does nothing.
		/// </summary>
		private void SelectAndLoadAdjacentItem(int dir)
		{
			int i;
			Patch p;
			bool found = false;

			// find current active...
			i = 0;
			while (!found && i < LibraryListView.Items.Count)
			{
				p = LibraryListView.Items[i] as Patch;
				if (p.IsActivePatch)
				{
					found = true;
				}
				else
				{
					i++;
				}
			}

			i += dir;

			// robustness
			if ((i < 0) || (i >= LibraryListView.Items.Count))
			{
				return;
			}

			p = LibraryListView.Items[i] as Patch;
			LibraryListView.ScrollIntoView(p);
			_ControlApp.SendPatchToRam(ref p, false);
			_ControlApp.SetAsActivePatch(p);
			UpdateMenuStates();
		}


		void AddTreeMenuItem(ContextMenu cmenu, string name, TreeMenuId tag, MouseEventHandler enter, MouseEventHandler leave, RoutedEventHandler click)
		{
			// utility to add a menu item
			MenuItem mi = new MenuItem();
			mi.Header = name;
			mi.Tag = tag;
			if (enter != null)
			{
				mi.MouseEnter += enter;
			}
			if (leave != null)
			{
				mi.MouseLeave += leave;
			}
			if (click != null)
			{
				mi.Click += click;
			}
			cmenu.Items.Add(mi);
		}


		/// <summary>
		/// Attaches the new item under the first top-level item whose Tag matches parentTag; with
		/// no such parent nothing is added.
		/// </summary>
		void AddTreeSubMenuItem(ContextMenu cmenu, TreeMenuId parentTag, TreeMenuId newTag, string header, MouseEventHandler enter, MouseEventHandler leave, RoutedEventHandler click)
		{
			foreach (object o in cmenu.Items)
			{
				MenuItem mi = o as MenuItem;
				if ((mi != null) && ((TreeMenuId)(mi.Tag)) == parentTag)
				{
					// right, menu item found...
					MenuItem newMI = new MenuItem();
					newMI.Tag = newTag;
					newMI.Header = header;
					if (enter != null)
					{
						newMI.MouseEnter += enter;
					}
					if (leave != null)
					{
						newMI.MouseLeave += leave;
					}
					if (click != null)
					{
						newMI.Click += click;
					}
					mi.Items.Add(newMI);
					return;
				}
			}
		}


		void EnableTreeMenuItem(ContextMenu menu, TreeMenuId id, bool enable)
		{
			MenuItem mi = FindTreeMenuItem(menu, id);
			if (mi != null)
			{
				mi.IsEnabled = enable;
			}
		}


		MenuItem FindTreeMenuItem(ContextMenu menu, TreeMenuId tag)
		{
			foreach (object o in menu.Items)
			{
				MenuItem mi = o as MenuItem;
				if ((mi != null) && ((TreeMenuId)(mi.Tag)) == tag)
				{
					return mi;
				}
			}
			return null;
		}


		/// <summary>
		/// Scans children from last to first and checks each child's descendants before the child
		/// itself, so the deepest item under the pointer wins over its ancestors, whose bounds take
		/// in their shown children. Returns null when nothing is hit.
		/// </summary>
		private IconTreeViewItem FindTreeViewItemUnderMouse(ItemCollection start, GetPositionDelegate getPosition)
		{
			// hit test current level and all ancestors...
			IconTreeViewItem item = null;
			int count = start.Count;

			while ((item == null) && (count-- > 0))
			{
				IconTreeViewItem child = start.GetItemAt(count) as IconTreeViewItem;

				// Scanning is always depth first.
				if (child.HasItems)
				{
					item = FindTreeViewItemUnderMouse(child.Items, getPosition);
				}
				if (item == null)
				{
					if (IsMouseOverTarget(child, getPosition))
					{
						item = child;
					}
				}
			}
			return item;
		}


		/// <summary>
		/// Compares the pointer, taken in the target's own coordinates, with the bounds of
		/// everything drawn under the target.
		/// </summary>
		private bool IsMouseOverTarget(Visual target, GetPositionDelegate getPosition)
		{
			Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
			Point mousePos = getPosition((IInputElement)target);
			return bounds.Contains(mousePos);
		}

		/// <summary>
		/// Matches the GetPosition method of mouse and drag event args, so hit tests can take
		/// either.
		/// </summary>
		private delegate Point GetPositionDelegate(IInputElement element);

		/// <summary>
		/// Walks up from the focused element and returns the type name of the first ancestor whose
		/// type name equals that of the tree or the list, or null. TreeViewHasFocus and
		/// ListViewHasFocus compare the result with the literal names, so they match only while
		/// those controls' types are named exactly TreeView and ListView.
		/// </summary>
		string FindFocusContainer()
		{
			string tree = LibraryTreeView.GetType().Name;
			string list = LibraryListView.GetType().Name;

			DependencyObject fe = FocusManager.GetFocusedElement(this) as DependencyObject;
			if (fe != null)
			{
				do
				{
					string typename = fe.GetType().Name;
					if ((typename == tree) || (typename == list))
					{
						return typename;
					}
					fe = VisualTreeHelper.GetParent(fe);
				} while (fe != null);
			}
			return null;
		}


		public bool TreeViewHasFocus()
		{
			return FindFocusContainer() == "TreeView";
		}


		public bool ListViewHasFocus()
		{
			return FindFocusContainer() == "ListView";
		}


		public static void MBoxTrace2(string context, string datum)
		{
			MessageBox.Show(context + datum, "UNL Trace");
		}


		public static void MBoxTrace4(string context1, string datum1, string context2, string datum2)
		{
			MessageBox.Show(context1 + datum1 + context2 + datum2, "UNL Trace");
		}


		/// <summary>
		/// Path of the last drag file written; the previous file is deleted before each new one is
		/// created.
		/// </summary>
		string _lastFileDragged = null;
		/// <summary>
		/// Writes the patches as raw sysex to a file, named by the app, in the user's internet
		/// cache folder and returns its path. Any exception while writing is swallowed and the path
		/// is still returned, but _lastFileDragged is updated only when the write succeeds.
		/// </summary>
		private String CreateTempFileForDrag(List<Patch> plist, string FileName)
		{
			// Writes the dragged patches to a sysex file so that they can be dropped outside the application.

			// for now - put in web cache folder, since we have permissions for that...
			string FilePath = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache) + @"\" + FileName;

			// a temporary file is used as an interposer for the drag data:
			if (_lastFileDragged != null)
			{
				CleanupTempFileForDrag(_lastFileDragged);
			}
			try
			{
				using (FileStream fs = File.Create(FilePath))
				{
					byte[] SysexData = _ControlApp.GetSysExRawDataFromPatchList(plist);
					fs.Write(SysexData, 0, SysexData.Length);
				}
				_lastFileDragged = FilePath;
			}
			catch (System.NotImplementedException)
			{
			}
			catch (Exception)
			{
			}

			return FilePath;
		}


		/// <summary>
		/// Deletion failures are ignored, so a file that cannot be removed is simply left behind.
		/// </summary>
		void CleanupTempFileForDrag(string filePath)
		{
			try
			{
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
				}
			}
			catch
			{
			}				// throw away any problems
		}
	}
}
