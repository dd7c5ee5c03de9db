/*
 * Main library window. It turns mouse, keyboard, menu, ribbon and window-message input into calls
 * on the App object held in _ControlApp, and shows App and device state in the status bar, menus
 * and buttons. The tree selects an asset node and the list shows that node's patches. Both support
 * cut, copy, paste, delete, in-place renaming and drag and drop, including dragging out a
 * temporary sysex file. The drag flag, the three edit flags behind _EditInProgress,
 * _LibraryTreeMenuVisible and _ControlApp.ComThreadActive gate most handlers, so edits, drags and
 * device traffic do not overlap.
 */
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Collections.Specialized;

using System.Windows.Controls.Primitives;
using Odyssey.Controls;
using Odyssey.Controls.Classes;


namespace WinLibrarian
{
    public partial class Window1 : Window
    {
        #region Member Variables
        /// <summary>
        /// Minimum column width in device-independent pixels. Thumb_DragDelta forces it on any list
        /// column dragged narrower than this.
        /// </summary>
        private const int _MinColumnWidth = 80;

        /// <summary>
        /// Application object passed to the constructor. Every library operation, undo step and
        /// device request from this window goes through it.
        /// </summary>
        private App _ControlApp;
        bool _drag_in_progress = false;
        /// <summary>
        /// True only while DoDragDrop, started from the list, is running. Hover highlighting,
        /// in-place name editing and the genre/category popup all check it, so a drag is not taken
        /// for a click.
        /// </summary>
        bool _DragInProgress
        {
            get { return _drag_in_progress; }
            set { _drag_in_progress = value; }
        }
        /// <summary>
        /// Emptied by ResetLibraryListMenuOps before list-menu copy and cut. The copy and cut
        /// themselves go through _ControlApp.
        /// </summary>
        private List<Patch> _SharedCopyList = new List<Patch>();
        /// <summary>
        /// Autosave timer. It is null while autosave is off, and StartAutosaveTimer rebuilds it, so
        /// at most one exists.
        /// </summary>
        private DispatcherTimer _AutosaveTimer = null;
        /// <summary>
        /// Driver-event poll timer, created and replaced by StartEventTimer.
        /// </summary>
        private DispatcherTimer _EventTimer = null;
        /// <summary>
        /// Busy-indicator timer. It is created on the first busy notification and reused for all
        /// later ones.
        /// </summary>
        private DispatcherTimer _BusyTimer = null;
        /// <summary>
        /// Indeterminate progress bar shown in the status bar while busy. It is null when none is
        /// shown, which stops CreateBusyIndicator from adding a second one.
        /// </summary>
        private ProgressBar _StatusProgressBar = null;
        /// <summary>
        /// Set when a new busy notification arrives while the busy timer exists. The next tick uses
        /// it up instead of removing the indicator, so the bar stays until a whole interval passes
        /// with no new notification.
        /// </summary>
        private bool _BusyTimerRefreshing = false;
        /// <summary>
        /// Holds the newest object made by SuspendUpDownButtons; each call replaces it.
        /// </summary>
        private ButtonSuspendTimer ButSuspendTimer;
        /// <summary>
        /// Read once, in Window_Loaded. SetDebugMenuVisibility must therefore be called before the
        /// window loads for the debug ribbon menu to be wired and shown.
        /// </summary>
        private bool _debug_menu_visibility = false;
        
        /// <summary>
        /// Tree node under the pointer at the last drag-over. Together with _LastTreeHoverTime,
        /// TreeView_PreviewDragOver uses it to time hover-to-expand.
        /// </summary>
        private IconTreeViewItem _LastTreeHoverTarget = null;
        private DateTime _LastTreeHoverTime = DateTime.MaxValue;

        /// <summary>
        /// Which list, genre or category, the open popup edits. It is Neither when no popup is
        /// open; a menu click then changes nothing.
        /// </summary>
        private CGenCat.GenCat _PopupGenCat = CGenCat.GenCat.Neither;
        /// <summary>
        /// Text block that owns the popup context menu. It is kept so CancelGenCatContextMenu can
        /// detach and discard that menu.
        /// </summary>
        private TextBlock _PopupTextBlock = null;
        /// <summary>
        /// Patch whose genre or category the popup changes. It is captured at mouse-down, so a
        /// later change of list selection does not change the target.
        /// </summary>
        private Patch _PopupTargetPatch = null;

        /// <summary>
        /// Time of the previous left click on a name cell. MaxValue means no click yet: the current
        /// time minus MaxValue is negative, so a first click can never open the editor.
        /// </summary>
        private DateTime _ClickTime = DateTime.MaxValue;
        /// <summary>
        /// Name editor text box and its text block while a name edit is open; both are null
        /// otherwise.
        /// </summary>
        private TextBox _EditTextBox = null;
        private TextBlock _StaticTextBlock = null;
        /// <summary>
        /// Patch being renamed. It is captured before the list selection is cleared, so the new
        /// name reaches the right patch.
        /// </summary>
        private Patch _EditPatch = null;

        /// <summary>
        /// Current filter text. An empty string lets every patch through ListFilterPredicate.
        /// </summary>
        private string _CurrentFilterString = "";
        /// <summary>
        /// Which patch fields the filter searches. The filter drop-menu items tagged nam, gen, cat
        /// and loc toggle them.
        /// </summary>
        private bool _FilterWithName = true;
        private bool _FilterWithGenre = true;
        private bool _FilterWithCategory = true;
        private bool _FilterWithLocation = true;
        
        /// <summary>
        /// List index that was selected when a name edit began. CancelTextEditing restores it; -1
        /// means nothing was selected.
        /// </summary>
        private int _EditSelectedIndex = -1;

        /// <summary>
        /// Set while a genre/category popup is open.
        /// </summary>
        private bool _gencat_edit_in_progress = false;
        public bool _TextEditInProgress
        {
            get { return _text_edit_in_progress; }
            set { _text_edit_in_progress = value; }
        }
        public bool _GenCatEditInProgress
        {
            get { return _gencat_edit_in_progress; }
            set { _gencat_edit_in_progress = value; }
        }
        /// <summary>
        /// True while any of three edits is open: a list name, a genre/category popup or a tree
        /// node name. Keyboard shortcuts, Delete, hover highlights and list drags are ignored while
        /// it is true.
        /// </summary>
        public bool _EditInProgress
        {
            get { return (_gencat_edit_in_progress || _text_edit_in_progress || _tree_edit_in_progress); }
        }

        private bool _text_edit_in_progress = false;
        private bool _tree_edit_in_progress = false;
        /// <summary>
        /// Text block hit by the previous name-cell click. A slow second click opens the editor
        /// only if it hits this same block.
        /// </summary>
        TextBlock _LastClicked = null;

        /// <summary>
        /// Header the list is sorted on, or null for none. SetSortColumn compares it with the
        /// clicked header to decide whether to flip the direction.
        /// </summary>
        private GridViewColumnHeader _CurrentLibrarySortColumn;
        /// <summary>
        /// While true, SetSortColumn and SortClick do nothing, which keeps the forced index order
        /// set by EnableListSorting(false).
        /// </summary>
        private bool SortColumnIsLocked = false;
        /// <summary>
        /// Arrow adorner on the sorted header. It is removed from the old header before a new one
        /// is drawn.
        /// </summary>
        private SortAdorner _CurrentLibrarySortAdorner = null;

        
        /// <summary>
        /// Mouse-down position in window coordinates, shared by the list and the tree.
        /// IsSignificantMovement measures from it in the same coordinates.
        /// </summary>
        private Point _DragStartPoint = new Point(0.0, 0.0);

        private SyncedPatchAdorner _CurrentKeyboardAdorner = null;
        #endregion

        #region List ViewControl Members
        // List button View members
        private Adorner _ListViewAdorner = null;
        /// <summary>
        /// Asset set the current list drag started from. It is non-null only from drag start until
        /// DoDragDrop returns, which lets the drop rules tell a drag from this list from any other
        /// drag.
        /// </summary>
        AssetNode _ListViewDragSourceFolder = null;
        /// <summary>
        /// Effect last set by SetDragEffect during a list drag; it is reset to None when a drag
        /// starts.
        /// </summary>
        DragDropEffects _ListDragCurrentFX = DragDropEffects.None;
        int fxCount = 0;
        #endregion

        #region Library tree
        /// <summary>
        /// Tree menu item last clicked. It is cleared when the menu opens and when the pointer
        /// leaves an item. LibraryTreeMenu_Closed runs the command of whatever item is left here.
        /// </summary>
        private MenuItem _CurrentLibraryTreeMenuItem = null;
        /// <summary>
        /// True while the tree context menu is open. TreeView_MouseMove will not start a drag
        /// during that time.
        /// </summary>
        private bool _LibraryTreeMenuVisible = false;
        /// <summary>
        /// Delegate to TreeEditCallback. It is created in OnSourceInitialized and is null until
        /// then.
        /// </summary>
        public IconTreeViewItem.TreeEditEventDelegate _TreeEditEventCallback = null;
        /// <summary>
        /// Tree item whose name is being edited, or null.
        /// </summary>
        private IconTreeViewItem _current_tree_edit_item = null;
        /// <summary>
        /// Tree node under the pointer at the last tree mouse-down; a tree drag carries this node.
        /// It is cleared on drop.
        /// </summary>
        private IconTreeViewItem _TreeViewDragStartItem = null;
        #endregion

        /// <summary>
        /// Path of the last temporary sysex file written for a drag. It is deleted before the next
        /// one is written.
        /// </summary>
        private string _lastFileDragged = null;

        /// <summary>
        /// Builds the window for the given App. InitializeComponent must run first, because both
        /// context-menu builders fill menus declared in the XAML.
        /// </summary>
        public Window1(ref App app)
        {
            _ControlApp = app;
            InitializeComponent();
            CreateLibraryListContextMenu();
            CreateLibraryTreeContextMenu();
        }

        public void MessageRelay(uint msg, uint wParam, uint lParam)
        {
        }

        #region Control and Menu Callbacks

        #region Timer Callbacks
        /// <summary>
        /// Busy-timer tick. If a refresh is pending, it only clears the flag and the timer keeps
        /// running. Otherwise it stops the timer, removes the progress bar from the status bar and
        /// redraws the status text without the Busy part.
        /// </summary>
        private void BusyTimerTick(object obj, EventArgs e)
        {
            if (_BusyTimerRefreshing)
            {
                _BusyTimerRefreshing = false;
                return;
            }
            _BusyTimer.Stop();
            if(_StatusProgressBar != null)
            {
                StatusBar stat = this.FindName("LibrarianStatusBar") as StatusBar;
                stat.Items.Remove(_StatusProgressBar);
                _StatusProgressBar = null;
            }
            // Get rid of "busy:"
            DevConStat busy = (DevConStat)DevStatusDisplay.Tag;
            // Only the shown text loses Busy; DevStatusDisplay.Tag keeps the status as last
            // stored. Example: a stored Connected|Busy is redrawn as "Connected".
            busy &= ~DevConStat.Busy;
            DevStatusDisplay.Content = GetDevConText(busy);
        }

        /// <summary>
        /// Starts or extends the busy indicator. Example with the one-second interval: a call at 0
        /// ms creates the timer, and if nothing follows, the tick near 1000 ms removes the bar. If
        /// another call comes before that tick, the tick uses up the refresh flag and removal waits
        /// for a later tick.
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
                // The interval is fixed at one second. IsEnabled is set to true only after the
                // Tick handler is attached, so no tick can run without it.
                _BusyTimer = new DispatcherTimer();
                _BusyTimer.IsEnabled = false;
                _BusyTimer.Interval = TimeSpan.FromMilliseconds(1000.0);
                _BusyTimer.Tick += new EventHandler(BusyTimerTick);
                _BusyTimer.IsEnabled = true;
            }

            // The progress bar is added only when none is shown, so repeated busy calls keep a
            // single bar.
            if (_StatusProgressBar == null)
            {
                StatusBar stat = this.FindName("LibrarianStatusBar") as StatusBar;
                ProgressBar pb = new ProgressBar();
                pb.IsIndeterminate = true;
                pb.Orientation = System.Windows.Controls.Orientation.Horizontal;
                pb.Width = 200;
                pb.Height = 20;
                _StatusProgressBar = pb;
                stat.Items.Add(pb);
            }
        }
        #endregion

        #region Status / Dev Connection Display
        /// <summary>
        /// Builds the status text from the flags. Connecting wins over Connected, which wins over
        /// Disconnected; then " (Protected)" and ":Busy" are appended. Example:
        /// Connected|Protected|Busy gives "Connected (Protected):Busy". With no connection flag the
        /// base text is empty.
        /// </summary>
        string GetDevConText(DevConStat stat)
        {

            string text = "";
            if ((stat & DevConStat.Connecting) != 0)
            {
                text = "Synchronising ";
            }
            else if ((stat & DevConStat.Connected) != 0)
            {
                text = "Connected";
            }
            else if ((stat & DevConStat.Disconnected) != 0)
            {
                text = "Disconnected";
            }

            if ((stat & DevConStat.Protected) != 0)
            {
                text += " (Protected)";
            }

            if ((stat & DevConStat.Busy) != 0)
            {
                text += ":Busy";
            }
            return text;
        }

        /// <summary>
        /// Shows a new connection status and stores it in DevStatusDisplay.Tag, so SetDevConBusy
        /// and BusyTimerTick can rebuild the text later. A Busy flag also starts or extends the
        /// busy indicator.
        /// </summary>
        public void SetDeviceConnectionStatus(DevConStat status)
        {
            string text = GetDevConText(status);

            if ((status & DevConStat.Busy) != 0)
            {
                CreateBusyIndicator();
            }
            DevStatusDisplay.Tag = status;
            DevStatusDisplay.Content = text;

            // The current-patch label is hidden when Disconnected is set or Connected is missing,
            // so a Connecting-only status also hides it. Passing -1 makes UpdatePatchSelection
            // hide the label.
            if((status & DevConStat.Disconnected) != 0 || 
               (status & DevConStat.Connected) == 0)
            {
                UpdatePatchSelection(-1, -1);
            }
        }

        /// <summary>
        /// Adds Busy to the shown text only; Tag is not changed. When the busy timer next removes
        /// the bar, the text goes back to the stored status.
        /// </summary>
        public void SetDevConBusy()
        {
            DevConStat busy = (DevConStat)DevStatusDisplay.Tag;
            busy |= DevConStat.Busy;
            DevStatusDisplay.Content = GetDevConText(busy);
            CreateBusyIndicator();
        }

        /// <summary>
        /// Shows the device's current patch as a bank letter and a three-digit program. Banks 1 to
        /// 4 give A to D, and 0 passes the check and shows x. Example: bank 2, program 7 gives "  -
        /// Current  Patch: B007". A negative program, or a bank outside 0 to 4, hides the label.
        /// </summary>
        public void UpdatePatchSelection(int bank, int prog)
        {
            if (bank < 0 || bank > 4 || prog < 0)
            {
                CurrentSelectedPatch.Visibility = System.Windows.Visibility.Hidden;
                return;
            }
            const string BankChars = "xABCD";
            string St = "  -  Current  Patch: " + BankChars[bank];
            St += prog.ToString("000");
            CurrentSelectedPatch.Content = St;
            CurrentSelectedPatch.Visibility = System.Windows.Visibility.Visible;
        }
        #endregion

        #region Message Pump Setup
        /// <summary>
        /// The window handle exists only from this point, so the message hook is added here. The
        /// tree-edit delegate is created at the same time.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            _TreeEditEventCallback = new IconTreeViewItem.TreeEditEventDelegate(TreeEditCallback);
            source.AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// Valid only after OnSourceInitialized has run; before that the window has no HwndSource.
        /// </summary>
        public IntPtr GetWindowHandle()
        {
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            return source.Handle;
        }

        /// <summary>
        /// Handles one private window message; wParam holds a command code that selects patch down,
        /// patch up, show window, or grab the current patch. Every code under that message, known
        /// or not, is marked handled. Other messages pass through untouched. The result is always
        /// zero.
        /// </summary>
        protected IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == 20086)
            {
                int code = wParam.ToInt32();
                switch (code)
                {
                    case 0x4E6C446E: // 'NlDn'
                        SoftDownButton();
                        break;

                    case 0x4E6C5570: // 'NlUp'
                        SoftUpButton();
                        break;

                    case 0x4E6C5368: // 'NlSh'
                        {
                            // Topmost is set and then cleared around Activate and the restore, so
                            // the window comes to the front without staying above other windows.
                            this.Topmost = true;
                            this.Activate();
                            this.WindowState = WindowState.Normal;
                            this.Topmost = false;
                        }
                        break;

                    case 0x4E6C4772: // 'NlGr'
                        _ControlApp.RequestCurrentPatchFromDevice();
                        break;

                    default:
                        // Unknown codes are only written to the console.
                        Console.WriteLine("ULib: got plug msg: unk");
                        break;
                }
                handled = true;
            }
            return (IntPtr)0;
        }
        #endregion

        #region Window events
        /// <summary>
        /// Closing is refused while the communication thread is active. Otherwise App is told to
        /// shut down and the window closes.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_ControlApp.ComThreadActive)
            {
                e.Cancel = true;
                return;
            }
            _ControlApp.ShuttingDown();
        }

        /// <summary>
        /// Runs once on load. It registers for undo-stack changes so the undo and redo buttons
        /// follow the stack, draws an arrow on the search drop menu and listens for column-resize
        /// thumb drags.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SkinManager.SkinId = (SkinId)3;
            _ControlApp.SubscribeToUndoStackChanged(new ComStack.UndoStackChangedDelegate(UndoStackChanged));
            SortAdorner searchAdorner = new SortAdorner(SearchInDropMenu, ListSortDirection.Ascending);
            AdornerLayer.GetAdornerLayer(SearchInDropMenu).Add(searchAdorner);
            // The true argument delivers the event even after the Thumb has marked it handled.
            // Without it, Thumb_DragDelta would not run and the minimum column width would not be
            // kept.
            this.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(Thumb_DragDelta), true);
            bool showDebug = _debug_menu_visibility;
            if (showDebug)
            {
                InitDebugSubMenu();
            }
        }

        /// <summary>
        /// Called by App when the undo stack changes; it refreshes every ribbon button's enabled
        /// state and the undo/redo tooltips.
        /// </summary>
        private void UndoStackChanged(object sender)
        {
            UpdateMenuStates();
        }

        /// <summary>
        /// Window-wide Ctrl shortcuts. They work only when Ctrl is the sole modifier and no edit is
        /// open. C and X act on whichever of list or tree has focus, and do nothing if neither
        /// does. V always pastes in list mode. All five keys are consumed even when nothing ran, so
        /// the focused control never sees them.
        /// </summary>
        private void Window1_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && !_EditInProgress)
            {
                bool listFocus = false;
                bool treeFocus = false;
                if (ListViewHasFocus())
                {
                    listFocus = true;
                }
                else if (TreeViewHasFocus())
                {
                    treeFocus = true;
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
                        if (treeFocus)
                        {
                            _ControlApp.CopySelectedNode();
                        }
                        else if (listFocus)
                        {
                            _ControlApp.CopySelectedPatches();
                        }
                        break;
                    case Key.V:
                        _ControlApp.Paste(true);
                        break;
                    case Key.X:
                        if (treeFocus)
                        {
                            _ControlApp.CutSelectedNode();
                        }
                        else if (listFocus)
                        {
                            _ControlApp.CutSelectedPatches();
                        }
                        break;
                    default:
                        handled = false;
                        break;
                }
                e.Handled = handled;
            }
        }
        #endregion

        #region Main Menu Callback/Helpers
        /// <summary>
        /// Sets the starting enabled state of the ribbon buttons, by the same rules as every later
        /// refresh.
        /// </summary>
        public void SetInitialMenuState()
        {
            UpdateMenuStates();
        }
        /// <summary>
        /// Recomputes the ribbon button states. Every button that changes data also needs the
        /// communication thread to be idle; Copy needs only a copyable selection. Cut is enabled by
        /// the same CanCopySelection test plus the idle check. The method ends by recomputing the
        /// up, down and grab buttons.
        /// </summary>
        private void UpdateMenuStates()
        {
            bool BusyCheck = !_ControlApp.ComThreadActive;
            UndoRibbonButton.IsEnabled = BusyCheck && _ControlApp.CanUndo;
            if(UndoRibbonButton.IsEnabled == true)
            {
                // The tooltip names the step that undo will reverse, using the text App supplies.
                UndoRibbonButton.ToolTip = "Undo " + _ControlApp.NextUndoString;
            }
            RedoRibbonButton.IsEnabled = BusyCheck && _ControlApp.CanRedo;
            if (RedoRibbonButton.IsEnabled == true)
            {
                RedoRibbonButton.ToolTip = "Redo " + _ControlApp.NextRedoString;
            }

            CutRibbonButton.IsEnabled = BusyCheck && _ControlApp.CanCopySelection();
            PasteRibbonButton.IsEnabled = BusyCheck && _ControlApp.CanPasteSelection();
            CopyRibbonButton.IsEnabled = _ControlApp.CanCopySelection();

            DeleteRibbonButton.IsEnabled = BusyCheck && _ControlApp.CanDeleteSelection();

            blankButton.IsEnabled = BusyCheck;

            UpdateUpDownGrabButtonState();
        }

        void MenuUndo_Click(object sender, RoutedEventArgs e)
        {
            _ControlApp.InvokeUndo();
        }

        void MenuRedo_Click(object sender, RoutedEventArgs e)
        {
            _ControlApp.InvokeRedo();
        }

        /// <summary>
        /// Copies from whichever control has focus. With neither focused it returns without
        /// refreshing the ribbon.
        /// </summary>
        void MenuCopy_Click(object sender, RoutedEventArgs e)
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
            else return;
            UpdateMenuStates();
        }

        void MenuPaste_Click(object sender, RoutedEventArgs e)
        {
            // App is told whether the list, rather than the tree, has focus, which decides where
            // the paste goes.
            _ControlApp.Paste(ListViewHasFocus());
        }

        void MenuCut_Click(object sender, RoutedEventArgs e)
        {
            // Cut follows the focused control like copy; with neither focused it does nothing.
            if (ListViewHasFocus())
            {
                _ControlApp.CutSelectedPatches();
            }
            else if(TreeViewHasFocus())
            {
                _ControlApp.CutSelectedNode();
            }
            else return;

            UpdateMenuStates();
        }

        void MenuDelete_Click(object sender, RoutedEventArgs e)
        {
            // Delete also acts on the focused control; with neither focused nothing happens.
            if(ListViewHasFocus())
            {
                _ControlApp.DeleteSelectedPatches();
            }
            else if(TreeViewHasFocus())
            {
                _ControlApp.DeleteSelectedNode();

            }
        }
        #endregion

        #region Help Menu
        void MenuOnlineHelp_Click(object sender, RoutedEventArgs e)
        {
            // Opens the help address from settings with the shell's default handler.
            Process.Start(Glob.Get().OnlineHelpUrl);
        }

        void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            // The About text comes from the interop layer, built around the build revision number.
            string msg = CInteropAccessor.Get().GenerateAboutString(Glob.Get().SvnRevisionNumber);
            MessageBox.Show(msg, "About MiniNova Librarian", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        void MenuCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.vendor.example/uk/support/downloads/");
        }

        void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            _ControlApp.Shutdown();
        }
        #endregion


        #region Global Menu
        void MenuAddFolder_Click(object sender, RoutedEventArgs e)
        {
            _ControlApp.CreateNewFolder();
        }

        void MenuAddBank_Click(object sender, RoutedEventArgs e)
        {
            _ControlApp.CreateNewBank();
        }

        private void DisplayFolderHelp()
        {
            // Help text on folders, banks and device banks, passed with a title to HelpDisplay.
            string help =
                "Folders: These are containers for patches or for sub-folders,\n" +
                "and their purpose is to allow you to organise your patches in a\n" +
                "way that suits your workflow\n" +
                "Folders are unordered, can contain any number of patches, and\n" +
                "can be sorted by any of the columns.\n\n" +
                "Banks: these are a special class of folder, which always contain\n" +
                "a fixed number of patches (128). These patches are ordered by index\n" +
                "from 0 to 127, and cannot be sorted by column\n" +
                "You can use banks to build \"performance sets\" of patches, which\n" +
                "can be loaded onto your MiniNova in one operation.\n" +
                "A special set of 'device' banks in the folder \"MiniNova\" are mapped\n" +
                "to your unit, and these are synchronized whenever the unit is\n" +
                "connected.\n\n" +
                "Interaction: \n" +
                " - when you drag or paste a patch into a bank it will overwrite one\n" +
                "   or more patches, but in a folder, a new patch is added\n" +
                " - if you delete a patch in a bank, it will be reset to the\n" +
                "   InitPatch, but deleting a patch from a folder will remove it.\n" +
                " - If you drag a patch onto a 'device' bank, it will be sent to the\n" +
                "   corresponding bank and patch on the MiniNova\n" +
                " - You may drag or paste other banks onto 'device' banks to load\n" +
                "   all the patches in bank on the device";
            new HelpDisplay("Banks and Folders", help);
        }

        private void AddFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Items in the add-folder drop menu are told apart by Uid: newFolder, newBank or help.
            // Any other Uid does nothing.
            MenuItem mi = sender as MenuItem;
            if (mi != null)
            {
                switch (mi.Uid)
                {
                    case "newFolder":
                        _ControlApp.CreateNewFolder();
                        break;
                    case "newBank":
                        _ControlApp.CreateNewBank();
                        break;
                    case "help":
                        DisplayFolderHelp();
                        break;
                }
            }
        }

        private void DeleteFolderButton_Click(object sender, RoutedEventArgs e)
        {
            _ControlApp.DeleteSelectedNode();
        }

        public void EnableFolderAddButton(bool enable)
        {
            // The add-folder and add-bank buttons are always enabled or disabled together.
            addBankButton.IsEnabled = addFolderButton.IsEnabled = enable;
        }

        public void EnableFolderDeleteButton(bool enable)
        {
        }
        #endregion

        #region UpDown Buttons

            #region Enabling
            public void SetUpDownGrabButtonEnable(bool enable)
            {
                // Enables up, down and grab together through the single-button helpers.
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
                upButton.IsEnabled = true; // allow when not connected
            }
            public void SetDownButtonEnable(bool enable)
            {
                downButton.IsEnabled = true; // allow when not connected
            }
            public void SetGrabButtonEnable(bool enable)
            {
                grabButton.IsEnabled = true; // allow when not connected !
            }

            public void EnableBlankButton(bool enable)
            {
                blankButton.IsEnabled = true; // allow when not connected
            }
            #endregion

            #region Clicking
            private void grabButton_Click(object sender, RoutedEventArgs e)
            {
                // Asks App to fetch the patch the device currently has loaded.
                _ControlApp.RequestCurrentPatchFromDevice();
            }

            private void blankButton_Click(object sender, RoutedEventArgs e)
            {
                // Asks App to send its null patch to the device's RAM.
                _ControlApp.SendNullPatchToRam();
            }

            private void upButton_Click(object sender, RoutedEventArgs e)
            {
                // Loads the patch above the active one, then passes ButtonSuspendTimeMs from
                // settings to SuspendUpDownButtons.
                SelectAndLoadAdjacentItem(-1);
                SuspendUpDownButtons(Glob.Get().ButtonSuspendTimeMs);
            }

            private void SoftUpButton()
            {
                // The same move, triggered by the window message. No suspension is applied here.
                SelectAndLoadAdjacentItem(-1);
            }

            private void downButton_Click(object sender, RoutedEventArgs e)
            {
                // Loads the patch below the active one and suspends the up and down buttons, like
                // the up button.
                SelectAndLoadAdjacentItem(+1);
                SuspendUpDownButtons(Glob.Get().ButtonSuspendTimeMs);
            }

            private void SoftDownButton()
            {
                SelectAndLoadAdjacentItem(+1);
            }
            #endregion
        #endregion

        #region Library Timers
        private void EventTimerTick(object sender, EventArgs e)
        {
            // Each 25 ms tick asks App to process pending driver events.
            _ControlApp.CheckDriverEvents();
        }

        private void AutosaveTick(object sender, EventArgs e)
        {
            // Each tick asks App to run one autosave pass.
            _ControlApp.RunAutosave();
        }

        /// <summary>
        /// Discards any running autosave timer, then starts a new one only if autosave is enabled.
        /// Calling it with autosave off therefore just stops autosaving. The interval is whole
        /// seconds from settings; 300 gives five minutes.
        /// </summary>
        public void StartAutosaveTimer()
        {
            if (_AutosaveTimer != null)
            {
                StopAutosaveIntervalTimer();
            }
            if (Glob.Get().AutosaveEnabled == true)
            {
                _AutosaveTimer = new DispatcherTimer();
                _AutosaveTimer.Tick += new EventHandler(AutosaveTick);
                _AutosaveTimer.Interval = new TimeSpan(0, 0, Glob.Get().AutosaveIntervalSeconds);
                _AutosaveTimer.Start();
            }
        }
        public void StopAutosaveIntervalTimer()
        {
            if (_AutosaveTimer != null)
            {
                _AutosaveTimer.Stop();
                // Detaching the handler drops the discarded timer's reference to this window's
                // method.
                _AutosaveTimer.Tick -= new EventHandler(AutosaveTick);
                _AutosaveTimer = null;
            }
        }

        /// <summary>
        /// Restarts driver polling. The old timer is stopped first, so only one poll timer fires;
        /// the new one ticks every 25 milliseconds.
        /// </summary>
        public void StartEventTimer()
        {
            if (_EventTimer != null)
            {
                StopEventTimer();
            }

            _EventTimer = new DispatcherTimer();
            _EventTimer.Tick += new EventHandler(EventTimerTick);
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

        #endregion

        #region Debug commands
        public void InitDebugSubMenu()
        {
            // Each debug button gets a three-letter Tag that DebugMenuClick switches on, and all
            // share that one handler. Window_Loaded calls this only when debug visibility is on.
            panicExitRibbonButton.Tag = "PNC";
            panicExitRibbonButton.Click += DebugMenuClick;

            showVersionRibbonButton.Tag = "REV";
            showVersionRibbonButton.Click += DebugMenuClick;

            requestPatchRibbonButton.Tag = "RCP";
            requestPatchRibbonButton.Click += DebugMenuClick;

            metaToSysexRibbonButton.Tag = "M2S";
            metaToSysexRibbonButton.Click += DebugMenuClick;

            sysexToMetaRibbonButton.Tag = "S2M";
            sysexToMetaRibbonButton.Click += DebugMenuClick;

            debugRibbonMenu.Visibility = Visibility.Visible;
        }

        public void SetDebugMenuVisibility(bool vis)
        {
            _debug_menu_visibility = vis;
        }

        private void ShowVersionDialogue()
        {
            // Shows fields 2, 3 and 4 of the version string split on spaces and tabs, so the
            // string must give at least five fields. Empty fields from repeated separators count.
            string[] parts = Glob.Get().WinLibVersionString.Split(new char[] { ' ', '\t' });
            string text = " Revision (min): " + parts[2];
            text = text + "\n Date: " + parts[3];
            text = text + " " + parts[4];
            MessageBox.Show(text);
        }

        private void DebugMenuClick(object sender, RoutedEventArgs e)
        {
            // Dispatches on the tag set in InitDebugSubMenu; any other tag does nothing.
            RibbonButton rb = sender as RibbonButton;
            switch ((string)rb.Tag)
            {
                case "S2M":
                    _ControlApp.CopySysexToMetadata();
                    break;
                case "M2S":
                    _ControlApp.CopyMetadataToSysex();
                    break;
                case "PNC":
                    _ControlApp.ForceShutdown();
                    break;
                case "REV":
                    ShowVersionDialogue();
                    break;
                case "RCP":
                    CInteropAccessor.Get().RequestCurrentPatchSelection();
                    break;
            }
        }
        #endregion


        #region Library List context menu handlers
        // new, v2
        void LibraryListMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Every list context item carries its ListMenuId in Tag, set by AddListMenuItem. A
            // NotImplementedException from an action is shown in a message box instead of
            // propagating; other exceptions are not caught here. The click is marked handled in
            // every case.
            MenuItem mi = sender as MenuItem;
            if (mi != null)
            {
                ListMenuId id = (ListMenuId)mi.Tag;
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
                catch (NotImplementedException ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            e.Handled = true;
        }

        #region Context Menu Actions

        /// <summary>
        /// Insert draws a line between rows, Overwrite draws a box over a row, and None draws
        /// nothing. GetListDropStyle chooses the mode.
        /// </summary>
        private enum ListDropMode { Insert, Overwrite, None }

        /// <summary>
        /// Tags for list context items. Only the values used in CreateLibraryListContextMenu appear
        /// in the menu.
        /// </summary>
        private enum ListMenuId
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

        private enum ListViewHandlerMode { SelectGenCat, EditName, Default }

        void ResetLibraryListMenuOps()
        {
            // Called before list-menu copy and cut.
            _SharedCopyList.Clear();
        }

        void ListContextCopy()
        {
            // Copy runs only with a selection. It then refreshes the ribbon, which is where Paste
            // can become enabled.
            ResetLibraryListMenuOps();
            if (LibraryListView.SelectedItems.Count > 0)
            {
                _ControlApp.CopySelectedPatches();
                UpdateMenuStates();
            }
        }

        void ListContextCut()
        {
            // Cut also needs a selection. Unlike copy, it does not refresh the ribbon here.
            ResetLibraryListMenuOps();
            if (LibraryListView.SelectedItems.Count > 0)
            {
                _ControlApp.CutSelectedPatches();
            }

        }

        void ListContextPaste()
        {
            _ControlApp.Paste(true);
        }

        void ListContextDelete()
        {
            // With no selection, delete does nothing.
            if (LibraryListView.SelectedItems.Count > 0)
            {
                _ControlApp.DeleteSelectedPatches();
            }
        }

        void ListContextRename()
        {
            MenuInvokedRename();
        }

        void ListContextGrab()
        {
            _ControlApp.RequestCurrentPatchFromDevice();
        }

        void ListContextListen()
        {
            // Listening needs exactly one selected patch.
            if (LibraryListView.SelectedItems.Count == 1)
            {
                Patch p = LibraryListView.SelectedItem as Patch;
                _ControlApp.ListenToPatch(ref p);
            }
        }

        void ListContextLocate()
        {
            // Locate needs exactly one selected patch; App finds the patch's own location and
            // selects it.
            if (LibraryListView.SelectedItems.Count == 1)
            {
                Patch p = LibraryListView.SelectedItem as Patch;
                _ControlApp.LocateAndSelectPatch(p);
            }
        }

        void ListContextImport()
        {
            // Import target: with a patch selected, the insert index is that patch's list position
            // and the device test uses the patch's parent. Otherwise the selected tree node is
            // used with index 0. With neither selected nothing happens.
            bool IsDeviceContext = true;
            int InsertIndex = 0;
            bool Valid = false;
            Patch cp = LibraryListView.SelectedItem as Patch;
            
            // If we selected a patch, find out if its' parent bank is attached to the device
            if(cp != null)
            {
                AssetNode cn = _ControlApp.FindAssetByTag(cp.ParentId);
                IsDeviceContext = cn is DeviceNode;
                InsertIndex = LibraryListView.SelectedIndex;
                // Only a negative index is changed here, to 0; index 0 already means the top of
                // the list.
                if (InsertIndex < 1)
                { // put the patch on the top
                    InsertIndex = 0;
                }
                Valid = true;
            } 
            else  // see if a tree item directly is selected instead
            {
                IconTreeViewItem tvi = LibraryTreeView.SelectedItem as IconTreeViewItem;
                if(tvi != null)
                {
                    AssetNode cn = _ControlApp.FindAssetByTag((uint)tvi.Tag);
                    IsDeviceContext = cn is DeviceNode;
                    Valid = true;
                }
            }
            if(Valid)
            {
                // Short-circuit evaluation asks the flash-write check only when the target is a
                // DeviceNode. Other targets import without it, and a device target imports only if
                // the check agrees.
                if (!IsDeviceContext || COpCheck.CheckFlashWriteOperation("import sysex", true))
                {
                    _ControlApp.ImportSysexToFolder(InsertIndex);
                }
            }
        }

        void ListContextExport()
        {
            // Exports only when at least one patch is selected.
            if (LibraryListView.SelectedItems.Count > 0)
            {
                _ControlApp.ExportSelectedPatchesToSysexFile();
            }
        }

        #endregion

        #region List Context Menu Creation

        /// <summary>
        /// Builds the list menu once, at construction. Items get only a click handler, since enter
        /// and leave are null. Enabled states are set each time the menu opens.
        /// </summary>
        private void CreateLibraryListContextMenu()
        {
            LibraryListMenu.Opened += new RoutedEventHandler(LibraryListMenu_Opened);
            LibraryListMenu.Items.Clear();

            MouseEventHandler enter = null;
            MouseEventHandler leave = null;
            RoutedEventHandler click = new RoutedEventHandler(LibraryListMenuItem_Click);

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


        void LibraryListMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Any open name, popup or tree edit is closed before the menu is shown.
            CancelAllEdits();

            ListView lv = LibraryListView;
            int selCount = lv.SelectedItems.Count;
            IconTreeViewItem item = LibraryTreeView.SelectedItem as IconTreeViewItem;

            AssetNode casset = null;
            bool ComAvailable = !_ControlApp.ComThreadActive;

            if (item != null)
            {
                // Without a selected tree node, Locate, Grab and Import stay disabled.
                casset = _ControlApp.FindAssetByTag((uint)item.Tag);
            }
            EnableListMenuItem(LibraryListMenu, ListMenuId.Delete, 
                _ControlApp.CanDeleteSelectedPatches() && ComAvailable);
            EnableListMenuItem(LibraryListMenu, ListMenuId.Copy, _ControlApp.CanCopySelectedPatches());
            EnableListMenuItem(LibraryListMenu, ListMenuId.Cut, 
                _ControlApp.CanCutSelectedPatches() && ComAvailable);

            bool LocateFlag = false;
            // Locate applies when one patch is selected while a non-terminal node is shown and the
            // patch's own parent is a different node, so the patch is listed from somewhere below
            // the selected node.
            if (selCount == 1 && casset != null && casset.IsTerminal == false)
            {
                Patch sp = LibraryListView.SelectedItem as Patch;
                AssetNode sa = _ControlApp.FindAssetByTag(sp.ParentId); 
                if (sa.Equals(casset) == false)
                    LocateFlag = true;
            }
            EnableListMenuItem(LibraryListMenu, ListMenuId.Locate, LocateFlag);

            EnableListMenuItem(LibraryListMenu, ListMenuId.Rename, 
                _ControlApp.CanModifySelectedPatches() && ComAvailable);
            EnableListMenuItem(LibraryListMenu, ListMenuId.Paste, 
                _ControlApp.CanPasteSelection() && ComAvailable);
            // Grab needs a modifiable node, at most one selected patch, a device connection and an
            // idle thread.
            EnableListMenuItem(LibraryListMenu, ListMenuId.Grab,
                casset != null && casset.CanModifyContents && LibraryListView.SelectedItems.Count < 2 &&
                _ControlApp.IsConnectedToDevice() && ComAvailable);
            EnableListMenuItem(LibraryListMenu, ListMenuId.ExportSysex, selCount > 0 && ComAvailable);
            EnableListMenuItem(LibraryListMenu, ListMenuId.ImportSysex, casset != null && casset.CanAddContents && ComAvailable);

            e.Handled = true;
        }
        void LibraryListMenu_Click(object sender, MouseEventArgs e)
        {
        }
        #endregion
        #region Menu Item Control
        /// <summary>
        /// Tag holds the ListMenuId that FindListMenuItem and the click handler read back. Null
        /// handlers are skipped.
        /// </summary>
        void AddListMenuItem(ContextMenu cmenu, string name, ListMenuId tag, MouseEventHandler enter, MouseEventHandler leave, RoutedEventHandler click)
        {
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
        /// Linear search over the top-level items; separators fail the MenuItem cast and are
        /// skipped. It returns null when no item has the tag, and EnableListMenuItem then does
        /// nothing.
        /// </summary>
        MenuItem FindListMenuItem(ContextMenu menu, ListMenuId tag)
        {
            foreach (object o in menu.Items)
            {
                MenuItem mi = o as MenuItem;
                if (mi != null)
                {
                    ListMenuId t = (ListMenuId)mi.Tag;
                    if (t == tag)
                    {
                        return mi;
                    }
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

        #endregion
        #endregion

        #region Sorting
        public void RefreshSortColumn()
        {
            // re-apply the last sort description without changing the sort column
            int j = LibraryListView.Items.SortDescriptions.Count;
            if (j > 0)
            {
                SortDescription schd = LibraryListView.Items.SortDescriptions[j - 1];
                LibraryListView.Items.SortDescriptions.Remove(schd);
                LibraryListView.Items.SortDescriptions.Add(schd);
            }
        }

        /// <summary>
        /// Sorts the list on the clicked header's Tag, which must name a Patch property. Clicking
        /// the sorted header while it is ascending switches to descending; any other header, or a
        /// repeat after descending, sorts ascending. ForceAscending sorts without drawing an arrow.
        /// A null header removes sorting. Nothing happens while the sort is locked.
        /// </summary>
        private void SetSortColumn(GridViewColumnHeader gvch, bool ForceAscending)
        {
            if (SortColumnIsLocked)
                return;
            // remove the adorner?
            if (_CurrentLibrarySortColumn != null && _CurrentLibrarySortAdorner != null)
            {
                AdornerLayer.GetAdornerLayer(_CurrentLibrarySortColumn).Remove(_CurrentLibrarySortAdorner);
            }
            // Old descriptions are cleared, so only one sort key is active at a time.
            LibraryListView.Items.SortDescriptions.Clear();

            // if an actual header
            if (gvch != null)
            {
                string header = gvch.Tag as string;
                ListSortDirection sdir = ListSortDirection.Ascending;

                if (ForceAscending == false)
                {
                    // adornment
                    if (_CurrentLibrarySortColumn == gvch && _CurrentLibrarySortAdorner.Direction == sdir)
                        sdir = ListSortDirection.Descending;
                    _CurrentLibrarySortAdorner = new SortAdorner(gvch, sdir);
                    AdornerLayer.GetAdornerLayer(gvch).Add(_CurrentLibrarySortAdorner);
                }
                // sorting descriptors
                SortDescription sd = new SortDescription(header, sdir);
                LibraryListView.Items.SortDescriptions.Add(sd);
            }
            // Stored even when null or forced, so the next click compares against it.
            _CurrentLibrarySortColumn = gvch;
        }
        void SortClick(object sender, RoutedEventArgs e)
        {
            // A header click closes any open edit before sorting.
            CancelAllEdits();
            if (SortColumnIsLocked)
                return;
            SetSortColumn(sender as GridViewColumnHeader, false);
        }
        public void EnableListSorting(bool enable)
        {
            // Order matters in both branches because SetSortColumn returns early while locked.
            // Enabling unlocks before removing the sort, and disabling forces the index sort
            // before locking.
            if(enable)
            {
                SortColumnIsLocked = false;
                SetSortColumn(null, false);
            }
            else
            {// Enforce 'ascending' no arrow when locked
                SetSortColumn(IndexColumnHeader, true);
                SortColumnIsLocked = true;
            }
        }
        #endregion

        #region Filtering code
        //Filter patches on any / all metadata, using the filtering dropdown to constrain options

        private bool ListFilterPredicate(object obj)
        {
            // Filter predicate for LibraryListView.Items. Every patch passes when the filter text
            // is empty or the filter box is disabled. Otherwise each enabled field is tested for
            // the text as a case-insensitive substring, and one match is enough. Example: filter
            // "BAS" matches a patch named "Deep Bass". With all four fields switched off, any
            // non-empty filter hides every patch.
            bool passes = false;
            if (_CurrentFilterString.Length == 0 || !filterText.IsEnabled)
            {
                passes = true;
            }
            else
            {
                string ToMatch = _CurrentFilterString.ToLower();
                Patch p = obj as Patch;
                if ((_FilterWithName && p.Name.ToLower().Contains(ToMatch)) ||
                    (_FilterWithCategory && p.Category.ToLower().Contains(ToMatch)) ||
                    (_FilterWithGenre && p.Genre.ToLower().Contains(ToMatch)) ||
                    (_FilterWithLocation && p.Location.ToLower().Contains(ToMatch)))
                {
                    passes = true;
                }
            }
            return passes;
        }
        void ListFilterChanged(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            // Assigning Filter again on every text change makes the view run the predicate over
            // all patches.
            _CurrentFilterString = tb.Text;
            LibraryListView.Items.Filter = new Predicate<object>(ListFilterPredicate);
        }
        void FilterSelector_ItemClicked(object sender, RoutedEventArgs e)
        {
            // Stores the checked state of the clicked field option. The view is not filtered again
            // here, so the new field set takes effect the next time Filter is assigned.
            MenuItem mi = sender as MenuItem;
            switch((string)(mi.Tag))
            {
                case "nam":
                    _FilterWithName = (bool)mi.IsChecked;
                    break;
                case "gen":
                    _FilterWithGenre = (bool)mi.IsChecked;
                    break;
                case "cat":
                    _FilterWithCategory = (bool)mi.IsChecked;
                    break;
                case "loc":
                    _FilterWithLocation = (bool)mi.IsChecked;
                    break;
                default:
                    break;
            }
        }
        public void EnableListFilter(bool enable)
        {
            // Assigning the predicate filters at once. Disabling the box therefore shows every
            // patch, because the predicate passes everything while the box is disabled.
            filterText.IsEnabled = enable;
            LibraryListView.Items.Filter = new Predicate<object>(ListFilterPredicate);
            SearchInDropMenu.IsEnabled = enable;
        }
        #endregion

        #region Control events
        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click sends the one selected patch to the device and makes it active. It is
            // ignored while disconnected, while busy, with more than one patch selected, or on
            // blank list space.
            if (CInteropAccessor.Get().IsConnectedToHardware() == false ||
                _ControlApp.ComThreadActive == true)
            {
                return; // not while disconnected or when busy
            }
            // Determine transaction type
            object source = FindFirstAncestorOfType<ListViewItem>(e.OriginalSource as DependencyObject);
            if (source != null)
            {
                if (LibraryListView.SelectedItems.Count == 1)
                { // send to synth
                    Patch p = LibraryListView.SelectedItem as Patch;
                    if (p != null)
                    {
                        _ControlApp.SendPatchToRam(ref p, false);
                        _ControlApp.SetAsActivePatch(p);
                        UpdateMenuStates();
                        // disable up-down buttons for a while
                        SuspendUpDownButtons(Glob.Get().ButtonSuspendTimeMs);
                    }
                }
            }
        }
        #endregion

        #region Display Container Managemtn
        public ListViewItem GetListViewItem(int index)
        {
            // Returns null until all containers are generated. A row without a container also
            // gives null.
            if (LibraryListView.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
                return null;

            object o = LibraryListView.ItemContainerGenerator.ContainerFromIndex(index);
            return o as ListViewItem;
        }

        /// <summary>
        /// Hit-tests the rows in order and returns the first index whose bounds contain the
        /// pointer. It returns -1 over blank space or before containers exist. The delegate lets
        /// both mouse and drag event args supply the position.
        /// </summary>
        private int GetListIndex(GetPositionDelegate getPos)
        {
            for (int index = 0; index < LibraryListView.Items.Count; index++)
            {
                ListViewItem lvi = GetListViewItem(index);
                if (lvi != null && IsMouseOverTarget(lvi, getPos))
                {
                    return index;
                }
            }
            return -1;
        }

        private void ForcePatchVisualSelection(Patch p)
        {
            // Selects the first row whose patch has the same Uid. If none matches, the selection
            // is left empty.
            LibraryListView.SelectedItems.Clear();
            for (int index = 0; index < LibraryListView.Items.Count; index++)
            {
                Patch cp = LibraryListView.Items[index] as Patch;
                if (cp.Uid == p.Uid)
                {
                    LibraryListView.SelectedIndex = index;
                    return;
                }
            }
        }
        #endregion        

        #region GenCat Menus
        
        void ListGen_PreviewMouseDown(object sender, MouseEventArgs e)
        {
            // A press on a genre cell opens the genre popup.
            GenCat_MouseDown(sender, e, CGenCat.GenCat.Gen);
        }
        
        void ListCat_PreviewMouseDown(object sender, MouseEventArgs e)
        {
            // A press on a category cell opens the category popup.
            GenCat_MouseDown(sender, e, CGenCat.GenCat.Cat);
        }
        
        /// <summary>
        /// Opens the genre or category popup for the row under the pointer. It is ignored during a
        /// drag, for a button other than left, or when a popup is already open; an open name edit
        /// is closed first. Rows whose parent asset forbids changes get no popup.
        /// </summary>
        private void GenCat_MouseDown(object sender, MouseEventArgs e, CGenCat.GenCat which)
        {
            if (_DragInProgress || e.LeftButton != MouseButtonState.Pressed || _GenCatEditInProgress == true)
                return;
            if (_TextEditInProgress == true)
                CancelTextEditing(); // cancel possible name edit
            int index = GetListIndex(e.GetPosition);
            if (index >= 0)
            {
                Patch p = LibraryListView.Items.GetItemAt(index) as Patch;
                AssetNode a = _ControlApp.FindAssetByTag(p.ParentId);
                if (a.CanModifyContents == false)
                    return;

                TextBlock tb = sender as TextBlock;
                // The hover highlight is removed before the menu opens.
                SetGenCatBackground(tb, false); // resetting highlight can be edit only
                AddContextMenuToTextBlock(tb, which);
                tb.ContextMenu.PlacementTarget = tb;
                // The flag is raised before the menu opens, so hover highlights and other edits
                // stay off while it is up.
                _GenCatEditInProgress = true;
                tb.ContextMenu.IsOpen = true;
                _PopupGenCat = which;
                _PopupTargetPatch = LibraryListView.Items.GetItemAt(index) as Patch;
                ListViewItem lvi = LibraryListView.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
                // An unselected row is selected, so the popup's target patch is the highlighted
                // one.
                if (lvi != null && lvi.IsSelected == false)
                {
                    ForcePatchVisualSelection(_PopupTargetPatch);
                }
                _PopupTextBlock = tb;
            }
        }
        #region context menu
        void AddContextMenuToTextBlock(TextBlock tb, CGenCat.GenCat which)
        {
            // The item lists come from the genre and category singletons. Each item's Tag is the
            // entry's index, which the click handler turns back into an entry with Lookup.
            List<CIndexedString> lcis = (which == CGenCat.GenCat.Gen) ? CGenre.Get.LCIS : CCategory.Get.LCIS;
            ContextMenu gcmenu = new ContextMenu();
            RoutedEventHandler click = new RoutedEventHandler(GenCatContext_Click);
            // Closed tears this menu down, so a fresh menu is built for every popup.
            gcmenu.Closed += new RoutedEventHandler(GenCatContext_Closed);

            MenuItem mi;
            foreach (CIndexedString cis in lcis)
            {
                mi = new MenuItem();
                mi.Header = cis.Name;
                mi.Tag = cis.Index;
                mi.Click += new RoutedEventHandler(GenCatContext_Click);
                gcmenu.Items.Add(mi);
            }
            tb.ContextMenu = gcmenu;
        }

        void GenCatContext_Closed(object sender, RoutedEventArgs e)
        {
            CancelGenCatContextMenu();
            e.Handled = true;
        }

        void CancelGenCatContextMenu()
        {
            // Detaches and empties the popup menu and resets the popup state. It is harmless when
            // nothing is open, so CancelAllEdits can always call it.
            if (_PopupTextBlock != null && _PopupTextBlock.ContextMenu != null)
            {
                _PopupTextBlock.ContextMenu.Closed -= GenCatContext_Closed;
                _PopupTextBlock.ContextMenu.Items.Clear();
                _PopupTextBlock.ContextMenu = null;
            }
            _PopupGenCat = CGenCat.GenCat.Neither;
            _GenCatEditInProgress = false;
        }
        
        void GenCatContext_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            // Applies the chosen entry to the patch captured at mouse-down. While the mode is
            // Neither, nothing changes.
            if (mi != null && _PopupTargetPatch != null)
            {
                switch(_PopupGenCat)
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
        #endregion

        void SetGenCatBackground(TextBlock tb, bool selected)
        {
            if(tb != null)
            {
                // The highlight is gray at 30% opacity; with it off the brush is fully
                // transparent.
                SolidColorBrush scb = new SolidColorBrush(Colors.Gray);
                scb.Opacity = selected ? 0.3 : 0.0;
                tb.Background = scb;
            }
        }
        
        void GenCat_MouseEnter(object sender, MouseEventArgs e)
        {
            // Highlights only while no edit or drag is running. Leaving always removes the
            // highlight.
            if (_EditInProgress == false && _DragInProgress == false)
                SetGenCatBackground(sender as TextBlock, true);
        }
        void GenCat_MouseLeave(object sender, MouseEventArgs e)
        {
            SetGenCatBackground(sender as TextBlock, false);
        }

        #endregion

        #region In-Grid TextEditing
        void LowLightBlock(TextBlock tb, bool on)
        {
            // The same highlight for name cells: gray at 0.3 opacity when on, transparent white
            // when off.
            SolidColorBrush scb = new SolidColorBrush(on ? Colors.Gray : Colors.White);
            scb.Opacity = on ? 0.3 : 0.0;
            tb.Background = scb;            
        }

        void ListText_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_EditInProgress == true)
            {
                return;
            }
            Grid g = sender as Grid;
            if (g != null)
            {
                // A name cell is a Grid whose child 0 is the TextBlock and child 1 the TextBox;
                // these handlers rely on that order.
                TextBlock tb = g.Children[0] as TextBlock;
                if (tb != null)
                {
                    LowLightBlock(tb, true);
                }
            }
        }

        void ListText_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_EditInProgress == true)
            {
                return;
            }
            if (_EditTextBox != null)
            {// counts as a cancel as normally when the textbox shows 
                // the user has already selected its patch in a double click
                _EditTextBox = null;
                // Setting _ClickTime back to MaxValue makes the next click count as a first click.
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

        
        void CancelTextEditing()
        {
            // Closes the name editor without saving. The TextBox is hidden at zero height, the
            // TextBlock is shown again, the saved selection is restored and focus goes back to the
            // list. The text-edit flag is cleared even when no editor was open.
            if (_EditTextBox != null)
            {
                // Cleared first, so any EndListTextEdit reached after this point, for example when
                // the text box loses focus to the list, has no patch to rename.
                _EditPatch = null;
                _EditTextBox.Visibility = Visibility.Hidden;
                _EditTextBox.Height = 0.0;
                _StaticTextBlock.Visibility = Visibility.Visible;
                if (_EditSelectedIndex >= 0)
                {
                    LibraryListView.SelectedIndex = _EditSelectedIndex;
                }
                LibraryListView.Focus();
                _EditTextBox.PreviewKeyDown -= new KeyEventHandler(ListText_PreviewKeyDown);

                _EditTextBox = null;
                _StaticTextBlock = null;
            }
            _TextEditInProgress = false;
        }

        /// <summary>
        /// Opens the in-place editor over a name cell. The text box takes the block's text and size
        /// and gets focus. The selected patch and index are saved and the list selection is then
        /// cleared.
        /// </summary>
        void StartTextEditing(TextBlock tb, TextBox ed)
        {
            if (tb != null && ed != null)
            {
                ed.Text = tb.Text;
                ed.Visibility = Visibility.Visible;
                ed.Height = tb.Height;
                ed.Width = tb.Width;
                ed.Margin = new Thickness(0.0);
                ed.BorderThickness = new Thickness(1.0);
                tb.Visibility = Visibility.Hidden;
                // remember for restoration
                _EditPatch = LibraryListView.SelectedItem as Patch;
                _EditSelectedIndex = LibraryListView.SelectedIndex;
                LibraryListView.SelectedIndex = -1;
                LibraryListView.SelectedItems.Clear();
                SolidColorBrush scb = new SolidColorBrush(Colors.Blue);
                scb.Opacity = 0.9;
                ed.Foreground = scb;
                scb = new SolidColorBrush(Colors.White);
                scb.Opacity = 0.1;
                ed.Background = scb;
                ed.Focus();
                // The Return handler is attached while editing and detached in CancelTextEditing.
                ed.PreviewKeyDown += new KeyEventHandler(ListText_PreviewKeyDown);
                _EditTextBox = ed;
                _StaticTextBlock = tb;
                _TextEditInProgress = true;
            }
        }
        void EndListTextEdit(TextBox tb)
        {
            // do the/a namecheck, which on pass sends a changename msg
            if (_EditPatch != null)
            {
                // App checks the typed name and applies it. With no patch saved, only the editor
                // is closed.
                _ControlApp.PatchNameChanged(_EditPatch, tb.Text);
            }
            CancelTextEditing();
        }
        
        void ListText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return saves the name. Other keys go to the text box unchanged; Escape is not
            // handled here.
            if (e.Key == Key.Return)
            {
                EndListTextEdit(sender as TextBox);
            }
        }

        void ListText_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left click, with no drag running and CanCutSelection true, is needed before a
            // click can count toward opening the editor.
            if (_DragInProgress || _ControlApp.CanCutSelection() == false ||
                e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            if(_GenCatEditInProgress == true)
            {
                CancelGenCatContextMenu();
            }
            Grid g = sender as Grid;
            TextBlock tb = g.Children[0] as TextBlock;
            TextBox ed = g.Children[1] as TextBox;
            DateTime thisClick = DateTime.Now;
            DateTime lastClick = _ClickTime;
            _ClickTime = thisClick;
            // A click inside the open editor only updates the click time.
            if (_EditInProgress == true && _EditTextBox != null)
            {
                if (_EditTextBox.Equals(ed))
                    return;
            }
            // Gap from the previous click. With _ClickTime at MaxValue the gap is negative, so no
            // edit starts.
            TimeSpan gap = new TimeSpan(thisClick.Ticks - lastClick.Ticks);// in a convoluted way - this is subtraction
            double milgap = gap.TotalMilliseconds;

            // Treat as a slow double click if gap > 500 ms and less than 2 secs, on same object.
            if (milgap > 500 && milgap < 2000)
            {
                // Example: clicks 800 ms apart on the same block open the editor. At 300 ms the
                // normal double-click handling applies; at 2500 ms nothing happens.
                if (tb == _LastClicked)
                {
                    StartTextEditing(tb, ed);
                    e.Handled = true;
                }
            }
            // Every accepted click is stored, including the one that opens the editor.
            _LastClicked = tb;
        }

        private void MenuInvokedRename()
        {
            // Rename from a menu needs exactly one selected patch. It finds the patch's row
            // container and, inside the row template, the Grid named NameText, then opens the
            // editor on it.
            if (_DragInProgress || _ControlApp.CanCutSelection() == false || LibraryListView.SelectedItems.Count != 1)
            {
                return;
            }
            if (_GenCatEditInProgress == true)
            {
                CancelGenCatContextMenu();
            }
            if (_text_edit_in_progress == true)
            {
                CancelTextEditing();
            }
            Patch p = LibraryListView.SelectedItem as Patch;
            ListViewItem lvi = (ListViewItem)LibraryListView.ItemContainerGenerator.ContainerFromItem(p);
            Grid g = FindDescendentByNameAndType<Grid>("NameText", lvi);
            if (g != null)
            {
                TextBlock tb = g.Children[0] as TextBlock;
                TextBox ed = g.Children[1] as TextBox;

                if(tb != null && ed != null)
                {
                    StartTextEditing((TextBlock)g.Children[0], (TextBox)g.Children[1]);
                }
            }
        }
        void ListText_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        void ListText_LostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus saves the name, just as Return does.
            EndListTextEdit(sender as TextBox);
        }
        #endregion

        
        #region Listview Selection changed
        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // App is told first, then the ribbon enable states are recomputed.
            _ControlApp.ListSelectionChanged();
            UpdateMenuStates(); // basically (cut/copy /move)/delete enable 
        }

        private void CancelAllEdits()
        {
            // Each of the three calls does nothing when its kind of edit is not open.
            CancelTextEditing(); // flag check cancels at the item level
            CancelGenCatContextMenu(); // ditto
            // and tree node renaming    
            CancelTreeNameEdit();
        }
        #endregion

        #region Control Key handler

        void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt+Up or Alt+Down arrives as Key.System. Exactly one arrow must be down and Alt
            // must be the sole modifier. The selected patch then moves one slot within its bank
            // and is kept in view. The key is consumed only when App reports that the move
            // happened.
            if (e.Key == Key.System)
            {
                // Key == alt, no action, need to wait for up or down as well
                if ((Keyboard.IsKeyDown(Key.Up) ^ Keyboard.IsKeyDown(Key.Down)) &&
                    Keyboard.Modifiers == ModifierKeys.Alt)
                {//moving in bank only
                    Patch p = LibraryListView.SelectedItem as Patch;
                    if (_ControlApp.MovePatchInBank(p, ((Keyboard.IsKeyDown(Key.Up)) ? -1 : 1)) == true)
                    {
                        LibraryListView.ScrollIntoView(LibraryListView.SelectedItem);
                        e.Handled = true;
                    }
                }
            }
            else if (e.Key == Key.Down || e.Key == Key.Up)
            {
                // Preview runs before the list moves its selection, so this scrolls the
                // still-current item into view.
                LibraryListView.ScrollIntoView(LibraryListView.SelectedItem);
            }
            else if (e.Key == Key.Delete && _EditInProgress == false)
            {
                // Delete outside any edit goes to App and is consumed.
                _ControlApp.KeyboardDeleteFromList();
                e.Handled = true;
            }
        }

        #endregion
        #region Mouse motion
        void ListView_PreviewRightButtonDown(object sender, MouseEventArgs e)
        {
            // needed so that right click does not deselect all selected patches.
        }

        #endregion
        #region Mouse action drag select handling

        /// <summary>
        /// With no modifiers and several rows selected, a press on an already-selected row is
        /// swallowed, so the selection survives for a drag. With Ctrl as the sole modifier every
        /// press is swallowed, and the toggle happens on mouse-up. Other modifiers, such as Shift,
        /// keep the default behavior.
        /// </summary>
        void ListView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ListView lv = sender as ListView;
            if (lv != null && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (lv.SelectedItems.Count > 1)
                {
                    ListViewItem lvi = FindFirstAncestorOfType<ListViewItem>(e.OriginalSource as DependencyObject);
                    if (lvi != null)
                    {
                        e.Handled = lvi.IsSelected;
                    }
                }
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // seem unable to change selection behaviour here, so we need to add
                // the patches ourselves from the selecteditemscollection
                e.Handled = true;
            }
        }

        /// <summary>
        /// Second half of the selection handling. Example: three rows selected and a plain click on
        /// one without dragging. The press was swallowed, and the release leaves only that row
        /// selected. With Ctrl, the row is added to or removed from the selection.
        /// </summary>
        private void ListView_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ListView lv = sender as ListView;
            if (lv != null)
            {
                ListViewItem lvi = FindFirstAncestorOfType<ListViewItem>(e.OriginalSource as DependencyObject);
                if (lvi != null)
                {
                    Patch p = lv.ItemContainerGenerator.ItemFromContainer(lvi) as Patch;
                    if (p != null)
                    {
                        if (Keyboard.Modifiers == ModifierKeys.None)
                        {
                            // if nothing changed and mulitiselected - selects this one
                            if (lv.SelectedItems.Count > 1)
                            {
                                lv.SelectedItems.Clear();
                                lv.SelectedItem = p;
                            }
                        }
                        else if (Keyboard.Modifiers == ModifierKeys.Control)
                        {
                            // seem unable to change selection behaviour here, so we need to add
                            // the patches ourselves from the selecteditemscollection
                            if (e.LeftButton == MouseButtonState.Released)
                            {
                                if (lv.SelectedItems.Contains(p))
                                {
                                    lv.SelectedItems.Remove(p); // deselect an item
                                }
                                else
                                {
                                    lv.SelectedItems.Add(p); // select the item
                                }

                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Mouse action drag drop handling
        void ListView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Records where a drag may start and forgets any old drag source.
            _DragStartPoint = e.GetPosition(null);
            _ListViewDragSourceFolder = null;
            if (e.RightButton == MouseButtonState.Pressed)
            {
                // Disable right button deselect
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts a patch drag once the pointer moves past the system threshold. The left button
        /// must be held, at least one patch selected, no edit or popup open, the thread idle, and
        /// the pointer over a row.
        /// </summary>
        void ListView_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _EditInProgress == true ||
                LibraryListView.SelectedItems.Count < 1 || _GenCatEditInProgress == true ||
                _ControlApp.ComThreadActive)
            {
                return;
            }
            if (IsSignificantMovement(_DragStartPoint, e))
            {
                _ListViewDragSourceFolder = _ControlApp.GetCurrentAssetSet();
                ListViewItem lvi = FindFirstAncestorOfType<ListViewItem>(e.OriginalSource as DependencyObject);
                if (lvi == null)
                {
                    return;
                }
                List<Patch> plist = new List<Patch>();
                foreach (Object o in LibraryListView.SelectedItems)
                {
                    plist.Add((Patch)o);
                }

                DragDropEffects ok_fx = DragDropEffects.Copy;
                // Copy is always offered. Move is added unless the patches come from a bank, so
                // patches dragged out of a bank are always copied.
                if (_ListViewDragSourceFolder.Type != AssetType.Bank)
                {
                    ok_fx |= DragDropEffects.Move;
                }

                // The data holds the patch list under the private ListPatchItems format, plus a
                // temporary sysex file as FileDrop, so a drop outside the application receives a
                // file.
                DataObject dao = new DataObject("ListPatchItems", plist);
                dao.SetData(DataFormats.FileDrop, new string[1] { CreateTempFileForDrag(plist, _ControlApp.GenerateSysexFileNameFromSelection()) });
                DragDropEffects dde;
                try
                {
                    _DragInProgress = true;
                    _ListDragCurrentFX = DragDropEffects.None;
                    LibraryListView.AllowDrop = true;
                    // DoDragDrop blocks until the drop ends, so the flag and adorner are reset
                    // after it returns. The finally clears the source even if DoDragDrop throws.
                    dde = DragDrop.DoDragDrop(lvi, dao, ok_fx);
                    _DragInProgress = false;
                    RemoveListViewDragAdorner();
                }
                finally
                {
                    _ListViewDragSourceFolder = null;
                }
            }
        }// end of mousemove

        private void ListView_Drop(object sender, DragEventArgs e)
        {
            // Drop on the list. Patches from a list drag go to PatchListDrop at the row under the
            // pointer, or -1 over blank space. Asset nodes are ignored. A .syx file becomes
            // patches inserted at that row, and a .nun file is read as XML with each patch added
            // through AddAssetToAssetList with a null first argument. EndsWith is case-sensitive,
            // so ".SYX" is skipped.
            if (_EditInProgress == true || _ControlApp.ComThreadActive == true)
                return;// can still get a drop on a blank list

            if (e.Data.GetDataPresent("ListPatchItems"))
            {
                //do the drop
                if (!(sender is ListView))
                    return;
                int index = GetListIndex(e.GetPosition);
                object o = e.Data.GetData("ListPatchItems");
                List<Patch> pl = o as List<Patch>;
                _ControlApp.PatchListDrop(index, ref pl);
                return;
            }
            // if its a node - ignore it
            else if (e.Data.GetDataPresent("AssetNode"))
            {
                object o = e.Data.GetData("AssetNode");
                return;
            }
            else if (e.Data.GetDataPresent("FileDrop"))
            {
                string[] filenames = (string[])e.Data.GetData("FileDrop");
                
                foreach(string filename in filenames)
                {
                    if(filename.EndsWith(".syx"))
                    {
                        List<Patch> pl = null;
                        if(_ControlApp.GetPatchListFromSysExFile(filename, out pl))
                        {
                            if(pl.Count != 0)
                            {
                                int index = GetListIndex(e.GetPosition);
                                _ControlApp.DropSysexPatches(index, ref pl, 0);
                            }
                        }
                    }
                    else if(filename.EndsWith(".nun"))
                    {
                        List<Patch> pl = SLDataManager.GetPatchesFromXmlFile(filename);
                        if(pl.Count != 0)
                        {
                            foreach(Patch p in pl)
                            {
                                _ControlApp.AddAssetToAssetList(null, p);
                            }
                        }
                    }
                    // Assets are refreshed after every file, including files that were skipped.
                    _ControlApp.RefreshAssets();
                } 
            }
        }

        /// <summary>
        /// Scrolls during a drag. Within 5 px of the bottom it brings the next row into view;
        /// within 30 px of the top, the previous row. Example: a list 400 px high with the pointer
        /// at y 397 over row 12 brings row 13 into view. Nothing happens off a row or when the
        /// neighbor is out of range.
        /// </summary>
        void MaybeListScroll(DragEventArgs e)
        {
            // scroll list when close to the top / bottom 
            Point p = e.GetPosition(LibraryListView);
            double height = LibraryListView.RenderSize.Height;
            int dir = 0;

            if (p.Y > (height - 5.0))
            {
                dir = 1;
            }
            else if (p.Y < 30)
            {
                dir = -1;
            }
            else
            {
                return; // not near the edges - bail
            }
            int index = GetListIndex(e.GetPosition);
            if (index >= 0)
            {
                index += dir; // top or bottom
                if (index >= 0 && index < LibraryListView.Items.Count)
                {
                    ListViewItem item = null;
                    item = LibraryListView.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
                    if (item != null)
                    {
                        item.BringIntoView();
                    }
                }
            }
        }

        private void SetDragEffect(ref DragEventArgs dea, DragDropEffects dde)
        {
            // Sets the effect the drag source sees, and keeps a copy in _ListDragCurrentFX.
            dea.Effects = dde;
            fxCount++;

            _ListDragCurrentFX = dde;
        }

        /// <summary>
        /// Effect for a patch-list drag over the shown list. The target must accept additions, be
        /// unlocked, not be the grab depot, and the thread must be idle. From the same set: a bank
        /// gives Move, a reorder; a folder gives None. From another set: a grab source gives Move,
        /// a bank source Copy, and any other source stays None.
        /// </summary>
        private void ListView_SetPatchDropMode(AssetNode cas, object sender, DragEventArgs e)
        {
            DragDropEffects dde = DragDropEffects.None;
            if (cas.CanAddContents && cas.Locked == false && cas.IsGrabDepot == false &&
                _ControlApp.ComThreadActive == false)
            {
                if (cas.Equals(_ListViewDragSourceFolder))
                { // so still copy if it 
                    if (cas.Type == AssetType.Bank)// within same bank
                        dde = DragDropEffects.Move;
                    else
                        dde = DragDropEffects.None; // within same patches; can't drop yourself
                }
                else // different to drag source
                {
                    if (_ListViewDragSourceFolder.Type == AssetType.Grab)
                    {
                        dde = DragDropEffects.Move;
                    }
                    else if (_ListViewDragSourceFolder.Type == AssetType.Bank)
                    {
                        dde = DragDropEffects.Copy;
                    }
                }
            }
            SetDragEffect(ref e, dde);
        }

        private void ListView_SetFolderDropMode(AssetNode cas, object sender, DragEventArgs e)
        {
            // different types of node move allowed depending on the patch source.
            DragDropEffects dde = DragDropEffects.None;

            // Checks the TreeViewItem data format and the tree item the event came from. Copy is
            // allowed only when that node is terminal and holds patches.
            if (cas.CanModifyContents && cas.CanAddContents &&
                _ControlApp.ComThreadActive == false)
            {
                TreeViewItem tvi = e.OriginalSource as TreeViewItem;
                if (tvi != null)
                {
                    AssetNode tsn = _ControlApp.FindAssetByTag((uint)tvi.Tag);
                    if (tsn.IsTerminal == true && tsn.Patches.Count > 0)
                    { // option not yet added for intermediate nodes.
                        dde = DragDropEffects.Copy;
                    }
                }
            }
            SetDragEffect(ref e, dde);
        }

        void ListView_SetFileDropMode(AssetNode cas, object sender, DragEventArgs e)
        {
            // Starts at None and allows Copy only for exactly one .syx file dropped on a node that
            // accepts additions while the thread is idle. ListView_Drop still processes whatever
            // files arrive.
            SetDragEffect(ref e, DragDropEffects.None); 
            
            // assume we copy and check it is valid on drag
            if(cas.CanAddContents == true && _ControlApp.ComThreadActive == false)
            {
                string[] filenames = (string[])e.Data.GetData("FileDrop");
                int count = filenames.Count();

                // only allow a solitary syx file as drop target ATM
                if(count == 1)
                {
                    if(filenames[0].EndsWith(".syx"))
                    {
                        SetDragEffect(ref e, DragDropEffects.Copy);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the adorner style. It applies only to drags that started in this list and have
        /// an effect. For a bank or device target, the same source inserts and a different one
        /// overwrites; a folder always inserts; other node types draw nothing.
        /// </summary>
        private ListDropMode GetListDropStyle(AssetNode cas, object sender, DragEventArgs e)
        {
            ListDropMode ldm = ListDropMode.None;
            if (e.Effects != DragDropEffects.None && _ListViewDragSourceFolder != null)
            {
                if (cas is BankNode || cas is DeviceNode)
                {
                    if (_ListViewDragSourceFolder.Equals(cas))
                    {
                        ldm = ListDropMode.Insert;
                    }
                    else
                    {
                        ldm = ListDropMode.Overwrite;
                    }
                }
                else if (cas is FolderNode)
                {
                    ldm = ListDropMode.Insert;
                }
            }
            return ldm;
        }

        private void RemoveListViewDragAdorner()
        {
            // Detaches whichever adorner type is shown; with none, only the field is cleared.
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
        /// Returns the insertion line's position in list coordinates. The pointer's position in the
        /// list minus its position in the row gives the row's top, and the lower half of a row
        /// moves the line to the row's bottom. Example: row top 120, height 20, pointer 15 px into
        /// the row gives y 140; 5 px gives 120. A null row gives (0,0).
        /// </summary>
        Point CalculateListInsertAdornerPosition(ListViewItem lvi, DragEventArgs e)
        {
            Point pt = new Point();
            
            if (lvi != null)
            {
                Point pparent = e.GetPosition(LibraryListView);
                Point pdrop = e.GetPosition(lvi);
                pt.Y = pparent.Y - pdrop.Y;
                double lvih = (lvi as ListViewItem).RenderSize.Height;
                
                if (pdrop.Y > lvih / 2)
                {
                    pt.Y += lvih;
                }
            }
            return pt;
        }

        /// <summary>
        /// The overwrite box covers the whole row: Y is the row's top, worked out as above, and H
        /// its height. Without a row, Y is 0 and H the default 11.
        /// </summary>
        void CalculateListOverwriteAdornerPosition(ListViewItem lvi, DragEventArgs e, out double Y, out double H)
        {
            double height = 0.0;
            double ydif = 11.0;
            if (lvi != null)
            {
                Point pparent = e.GetPosition(LibraryListView);
                Point pdrop = e.GetPosition(lvi);
                height = pparent.Y - pdrop.Y;
                ydif = (lvi as ListViewItem).RenderSize.Height;
            }
            Y = height;
            H = ydif;
        }

        private void ListView_SetDropMode(AssetNode cas, object sender, DragEventArgs e)
        {
            // Chooses the effect by data format. An unknown format leaves the effect as it was.
            if (e.Data.GetDataPresent("ListPatchItems"))
            {
                ListView_SetPatchDropMode(cas, sender, e);
            }
            else if (e.Data.GetDataPresent("TreeViewItem"))
            {
                ListView_SetFolderDropMode(cas, sender, e);

            }
            else if(e.Data.GetDataPresent("FileDrop"))
            {
                ListView_SetFileDropMode(cas, sender, e);
            }
        }

        ListViewItem ListSenderToListViewItem(object sender, DragEventArgs e)
        {
            // The sender is not used; this returns the row container under the pointer, or null.
            int s = GetListIndex(e.GetPosition);
            ListViewItem lvi = null;
            if (s >= 0)
            {
                lvi = LibraryListView.ItemContainerGenerator.ContainerFromIndex(s) as ListViewItem;
            }
            return lvi;
        }

        private void ListView_DragEnter(object sender, DragEventArgs e)
        {
            // A drag entering the list. Over blank space it refuses only targets that are the grab
            // depot, locked or unmodifiable. Over a row it refuses the grab depot; otherwise it
            // sets the effect and adds the insert or overwrite adorner at that row. The adorner
            // stays where it was put until the drag leaves.
            AssetNode cas = _ControlApp.GetCurrentAssetSet();
            ListViewItem lvi = ListSenderToListViewItem(sender, e);
            if (lvi == null)
            {
                if (cas.IsGrabDepot || cas.Locked || cas.CanModifyContents == false)
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }
                return;
            }

            if (cas.IsGrabDepot == true)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            ListView_SetDropMode(cas, sender, e);
            ListDropMode ldm = GetListDropStyle(cas, sender, e);
            // add adorner - overwrite or insert
            if (ldm != ListDropMode.None)
            {
                AdornerLayer dal = AdornerLayer.GetAdornerLayer(LibraryListView);
                int ind = GetListIndex(e.GetPosition);

                switch (ldm)
                {
                    case ListDropMode.Insert:
                        Point p = CalculateListInsertAdornerPosition(lvi, e);
                        _ListViewAdorner = new InsertionAdorner(LibraryListView, dal, p);
                        break;
                    case ListDropMode.Overwrite:
                        double y, h;
                        CalculateListOverwriteAdornerPosition(lvi, e, out y, out h);
                        _ListViewAdorner = new OverwriteAdorner(LibraryListView, dal, y, h);
                        break;
                }
            }
            e.Handled = true;
        }

        private void ListView_DragLeave(object sender, DragEventArgs e)
        {
            // Removing the adorner lets the next enter add a fresh one.
            RemoveListViewDragAdorner();
            e.Handled = true;
        }

        private void ListView_DragOver(object sender, DragEventArgs e)
        {
            // Scrolls near the edges. The effect is worked out again only while no adorner is
            // shown.
            MaybeListScroll(e);
            if (_ListViewAdorner == null)
            {
                AssetNode cas = _ControlApp.GetCurrentAssetSet();
                ListViewItem lvi = ListSenderToListViewItem(sender, e);
                if (lvi == null)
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

        private void ListView_DragFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // Copy and Move use the system cursors. Otherwise the arrow replaces the no-drop
            // cursor while an adorner is shown.
            if (e.Effects == DragDropEffects.Copy || e.Effects == DragDropEffects.Move)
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

        #endregion

        #region Column Width / min width enforcement
        void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The thumb's templated parent is the column header. A column dragged below
            // _MinColumnWidth is set back to it.
            Thumb thi = e.OriginalSource as Thumb;
            GridViewColumnHeader gvch = thi.TemplatedParent as GridViewColumnHeader;
            if (gvch != null && gvch.Column.ActualWidth < _MinColumnWidth)
            {
                gvch.Column.Width = _MinColumnWidth;
            }
        }
        #endregion

        #region Library tree view
        #region Library Tree Node rename support
        /// <summary>
        /// Ends a tree rename from outside. A changed name is still passed to RenameNode, so this
        /// saves rather than discards.
        /// </summary>
        public void CancelTreeNameEdit()
        {
            if (_current_tree_edit_item != null)
            {
                _current_tree_edit_item.EndEdit();
                if (_current_tree_edit_item.HeaderText != _current_tree_edit_item.EditText)
                {
                    AssetNode ca = _ControlApp.FindAssetByTag((uint)_current_tree_edit_item.Tag);
                    _ControlApp.RenameNode(ca, _current_tree_edit_item.EditText);
                }
                _tree_edit_in_progress = false;
                _current_tree_edit_item = null;
            }
        }
        /// <summary>
        /// Start and End calls from tree items. Start on the item already being edited is ignored,
        /// and any other open edit is closed first. End saves a changed name; the edit state is
        /// cleared before RenameNode is called.
        /// </summary>
        public void TreeEditCallback(object sender, IconTreeViewItem.TreeEditArg arg)
        {
            IconTreeViewItem itvi = sender as IconTreeViewItem;
            if (arg == IconTreeViewItem.TreeEditArg.Start)
            {
                if (_tree_edit_in_progress && _current_tree_edit_item == itvi)
                {
                    return; // already doing this - the control won't take care of that!
                }
                if (_EditInProgress)
                {
                    CancelAllEdits();
                }
                _tree_edit_in_progress = true;
                _current_tree_edit_item = itvi;
                itvi.StartEdit();
            }
            else if (arg == IconTreeViewItem.TreeEditArg.End)
            {
                itvi.EndEdit();
                _tree_edit_in_progress = false;
                _current_tree_edit_item = null;
                if (itvi.HeaderText != itvi.EditText)
                {
                    AssetNode ca = _ControlApp.FindAssetByTag((uint)itvi.Tag);
                    _ControlApp.RenameNode(ca, itvi.EditText);
                }
            }
        }
        #endregion

        #region Event callbacks
        private void LibraryTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // there is possibly more than one way of getting to this node
            object newValue = e.NewValue;
            IconTreeViewItem node = newValue as IconTreeViewItem;
            // Every IconTreeViewItem's Tag is the uint tag of its asset, and it is unboxed that
            // way throughout. A cleared selection selects no asset.
            if (node != null)
                _ControlApp.TreeSelectionChanged((uint)(node.Tag));
            // The ribbon is refreshed whether or not a node is now selected.
            UpdateMenuStates();
        }

        #region Tree context menu
        /// <summary>
        /// Builds the tree menu once. Clicks only record the chosen item, and commands run in
        /// LibraryTreeMenu_Closed. "Send to Synth" gets no click handler, so choosing it runs
        /// nothing; the Bank-A to Bank-D items are nested under it.
        /// </summary>
        void CreateLibraryTreeContextMenu()
        {
            LibraryTreeMenu.Opened += new RoutedEventHandler(LibraryTreeMenu_Opened);
            LibraryTreeMenu.Closed += new RoutedEventHandler(LibraryTreeMenu_Closed);
            LibraryTreeMenu.Items.Clear();

            MouseEventHandler enter = null;
            MouseEventHandler leave = new MouseEventHandler(LibraryTreeMenuItem_MouseLeave);
            RoutedEventHandler click = new RoutedEventHandler(LibraryTreeMenuItem_Click);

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
            // AddTreeSubMenuItem looks for the SendToDevice item, so these calls must come after
            // it is added.
            AddTreeSubMenuItem(LibraryTreeMenu, TreeMenuId.SendToDevice, TreeMenuId.BankA, "Bank-A", enter, leave, click);
            AddTreeSubMenuItem(LibraryTreeMenu, TreeMenuId.SendToDevice, TreeMenuId.BankB, "Bank-B", enter, leave, click);
            AddTreeSubMenuItem(LibraryTreeMenu, TreeMenuId.SendToDevice, TreeMenuId.BankC, "Bank-C", enter, leave, click);
            AddTreeSubMenuItem(LibraryTreeMenu, TreeMenuId.SendToDevice, TreeMenuId.BankD, "Bank-D", enter, leave, click);
            AddTreeMenuItem(LibraryTreeMenu, "Export SysEx", TreeMenuId.ExportSysex, enter, leave, click);
            AddTreeMenuItem(LibraryTreeMenu, "Import SysEx", TreeMenuId.ImportSysex, enter, leave, click);
        }
        
        void LibraryTreeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem cmi = sender as MenuItem;
            // Only records the item; the command runs once the menu has closed.
            _CurrentLibraryTreeMenuItem = cmi;// we clicked it, so we're happy with it
        }

        void LibraryTreeMenuItem_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving an item forgets it, so nothing runs if the pointer moved off before the menu
            // closed.
            _CurrentLibraryTreeMenuItem = null;
        }

        void LibraryTreeMenu_Opened(object sender, RoutedEventArgs e)
        {
            // this becomes _TRUE_ when its still visible - whether or not its clicked
            _CurrentLibraryTreeMenuItem = null;
            _LibraryTreeMenuVisible = true;
            // Disables every top-level item, then enables items for the selected node. With no
            // node selected all stay disabled. While the thread is busy, only Copy and Export can
            // be enabled. Submenu items are not touched here.
            foreach (object o in LibraryTreeMenu.Items)
            {
                if (!(o is Separator))
                {
                    MenuItem mi = (MenuItem)o;
                    mi.IsEnabled = false;
                }
            }
            IconTreeViewItem current = LibraryTreeView.SelectedItem as IconTreeViewItem;
            if (current != null)
            {
                AssetNode casset = _ControlApp.FindAssetByTag((uint)current.Tag);
                if (casset != null) // paranoia
                {

                    if (_ControlApp.ComThreadActive == true)
                    {
                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.Copy, _ControlApp.CanCopySelectedNode());
                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.ExportSysex, casset.Patches.Count > 0 || casset is SynthNode);
                    }
                    else
                    {
                        // A bank may only be created in an empty container that accepts additions
                        // and is not a bank. A folder may be created anywhere that accepts
                        // additions, except inside a bank.
                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.CreateBank, casset.Patches.Count == 0 && casset.CanAddContents && casset.Type != AssetType.Bank);
                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.CreateFolder, casset.CanAddContents && casset.Type != AssetType.Bank);

                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.SendToDevice, 
                            _ControlApp.IsConnectedToDevice() && casset is BankNode);
                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.Copy, _ControlApp.CanCopySelectedNode());
                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.Cut, _ControlApp.CanCutSelectedNode());
                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.Paste, _ControlApp.CanPasteSelection());
                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.Rename, casset.CanModify);
                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.Delete, _ControlApp.CanDeleteSelectedNode());
                        // Reset is offered only for unlocked banks.
                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.ResetBank, casset.Type == AssetType.Bank && casset.Locked == false);
                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.ExportSysex, casset.Patches.Count > 0 || casset is SynthNode);

                        EnableTreeMenuItem(LibraryTreeMenu, TreeMenuId.ImportSysex, casset.CanAddContents);
                    }
                }
            }
        }
        /// <summary>
        /// Tree commands run after the menu closes, using the item clicked. Dismissing the menu
        /// with Escape or by clicking outside runs nothing.
        /// </summary>
        void LibraryTreeMenu_Closed(object sender, RoutedEventArgs e)
        {
            MenuItem mi = _CurrentLibraryTreeMenuItem;
            if (mi != null)
            {
                TreeMenuId tag = (TreeMenuId)mi.Tag;
                switch (tag)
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
                    // Banks A to D are sent as 1 to 4, the same numbering UpdatePatchSelection
                    // uses for its letters.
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
                        // The paste target depends on whether the list has focus, as in
                        // MenuPaste_Click.
                        _ControlApp.Paste(ListViewHasFocus());
                        break;
                    case TreeMenuId.Rename:
                        _ControlApp.RenameSelectedNode();
                        break;
                    case TreeMenuId.Delete:
                        _ControlApp.DeleteSelectedNode();
                        break;
                }
            }
            e.Handled = true;
            // Clearing the flag lets tree drags start again.
            _LibraryTreeMenuVisible = false;
        }
        
        void TreeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Prevent known throw on double click into tree node rename
            UIElement el = Mouse.DirectlyOver as UIElement;
            if(el != null)
            {                
                IconTreeViewItem ciw = FindFirstAncestorOfType<IconTreeViewItem>(el);
                if(ciw != null)
                {
                    // Selecting the node under the pointer here lets the menu's Opened handler see
                    // the right-clicked node as the selection.
                    ciw.IsSelected = true; // late selection event occurs after the exception depending on where u click - so do this 
                }
            }
        }
        
        #region Menu Item Control
        /// <summary>
        /// Tags for tree menu items; BankA to BankD tag the submenu items under SendToDevice.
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
        /// Same as AddListMenuItem, with a TreeMenuId as Tag.
        /// </summary>
        void AddTreeMenuItem(ContextMenu cmenu, string name, 
            TreeMenuId tag, MouseEventHandler enter, 
            MouseEventHandler leave, RoutedEventHandler click)
        {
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
        /// Adds a child to the first top-level item tagged parentTag. If there is none, nothing is
        /// added. Separators are skipped.
        /// </summary>
        void AddTreeSubMenuItem(ContextMenu cmenu, TreeMenuId parentTag, TreeMenuId newTag,
                                string header, MouseEventHandler enter,
            MouseEventHandler leave, RoutedEventHandler click)
        {
            foreach (object o in cmenu.Items)
            {
                MenuItem parent = o as MenuItem;
                if(parent != null)
                {
                    TreeMenuId cm = (TreeMenuId)parent.Tag;

                    if(cm == parentTag)
                    { // place it here
                        MenuItem nmi = new MenuItem();
                        nmi.Tag = newTag;
                        nmi.Header = header;
                        if (enter != null)
                        {
                            nmi.MouseEnter += enter;
                        }
                        if (leave != null)
                        {
                            nmi.MouseLeave += leave;
                        }
                        if (click != null)
                        {
                            nmi.Click += click;
                        }
                        parent.Items.Add(nmi);
                        break;
                    }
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
            // Searches only the top-level items, so submenu items such as BankA are never found or
            // toggled through here.
            foreach (object o in menu.Items)
            {
                MenuItem mi = o as MenuItem;
                if (mi != null)
                {
                    TreeMenuId t = (TreeMenuId)mi.Tag;
                    if (t == tag)
                    {
                        return mi;
                    }
                }
            }
            return null;
        }

        #endregion
        #endregion


        #region Keyboard Controls

        void TreeView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Delete outside an edit goes to App for the tree and is consumed.
            if (e.Key == Key.Delete && _EditInProgress == false)
            {
                _ControlApp.KeyboardDeleteFromTree();
                e.Handled = true;
            }
        }
        #endregion

		#region Drag and drop
        void TreeView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Records the drag start and the tree node under the pointer. The node is null when
            // the press is outside every node, and then no drag can start.
            _DragStartPoint = e.GetPosition(null);
            _TreeViewDragStartItem = FindFirstAncestorOfType<IconTreeViewItem>(e.OriginalSource as DependencyObject);
        }
        void TreeView_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

		/// <summary>
		/// Starts a tree-node drag: left button held, tree menu closed, thread idle, pointer past
		/// the threshold, and the press was on a node. The data holds the AssetNode and a temporary
		/// sysex file of the node's own patches. Allowed effects: None when App forbids dragging
		/// the node, Copy when it forbids moving it, and both otherwise.
		/// </summary>
		void TreeView_MouseMove(object sender, MouseEventArgs e)
		{
			if(e.LeftButton != MouseButtonState.Pressed || _LibraryTreeMenuVisible == true || 
               _ControlApp.ComThreadActive == true)
			{
				return;
			}
			if (IsSignificantMovement(_DragStartPoint, e))
			{
				if(_TreeViewDragStartItem == null)
				{
					return;
				}
                AssetNode cnode = _ControlApp.FindAssetByTag((uint)(_TreeViewDragStartItem.Tag));
				DataObject dao = new DataObject("AssetNode", cnode);

                StringCollection handoff = new StringCollection();
                handoff.Add(CreateTempFileForDrag(cnode.Patches,
                    _ControlApp.GenerateSysexFileNameFromTree(_TreeViewDragStartItem)));
                dao.SetFileDropList(handoff);
                LibraryTreeView.AllowDrop = true;

                DragDropEffects dfx;
                if(_ControlApp.CanDragAssetNode(cnode) == false)
                {
                    dfx = DragDropEffects.None;
                }
                else if(_ControlApp.CanMoveTreeSelection(cnode) == false)
                {
                    dfx = DragDropEffects.Copy;
                }
                else
                {
                    dfx = DragDropEffects.Copy | DragDropEffects.Move;
                }

				try
				{
					DragDrop.DoDragDrop(_TreeViewDragStartItem, dao, dfx);
				}
				catch(Exception ex)
				{
					// An exception during the drag is written to the console and the drag is
					// dropped.
					Console.WriteLine("System Exception in drag op: {0}", ex.Message);
				}
			}
		}		

		/// <summary>
		/// Effect for anything dragged over the tree, judged by the node under the pointer. None
		/// when there is no node, the thread is busy, or the target is locked or a grab node. For
		/// nodes, App decides whether the drop is allowed and whether it can be a move; Ctrl as the
		/// sole modifier turns a move into a copy. For patch lists: Move if the source allows it
		/// and Ctrl is not the modifier, otherwise Copy. Files give Copy.
		/// </summary>
		void SetDragDropEffectsFromDragEvent(DragEventArgs e)
		{
            DragDropEffects allowedEffect = DragDropEffects.None;

			IconTreeViewItem item = FindTreeViewItemUnderMouse(LibraryTreeView.Items, e.GetPosition);
			if(item == null || _ControlApp.ComThreadActive == true)
			{
				allowedEffect = DragDropEffects.None; 
			}
			else
			{
				// I may do different things onDrop depending on this, so dodgy moves not allowed
                AssetNode cnodevisited = _ControlApp.FindAssetByTag((uint)(item.Tag));

                if(cnodevisited.Locked == true || cnodevisited is GrabNode)
                {
                    allowedEffect = DragDropEffects.None;
                }
				else if(e.Data.GetDataPresent("AssetNode"))
				{
					AssetNode cs = e.Data.GetData("AssetNode") as AssetNode;
                    bool c = App.CanDropOnNode(cnodevisited, cs, false);

                    if (c == false)
                    {
                        allowedEffect = DragDropEffects.None;
                    }
                    else if(App.CanMoveNodeOnNode(cnodevisited, cs))
                    {
                        allowedEffect = DragDropEffects.Move;
                        if (Keyboard.Modifiers == ModifierKeys.Control)
                        {
                             allowedEffect = DragDropEffects.Copy;
                        }
                    }
                    else
                    {
                        allowedEffect = DragDropEffects.Copy;
                    }
				}
				else if(e.Data.GetDataPresent("ListPatchItems"))
				{
                    if(cnodevisited.Locked == false && cnodevisited.CanAddContents == true)
                    {
                        if ((e.AllowedEffects & DragDropEffects.Move) != 0 &&
                            Keyboard.Modifiers != ModifierKeys.Control)
                        {
                            allowedEffect = DragDropEffects.Move;
                        }
                        else
                        {
                            allowedEffect = DragDropEffects.Copy;
                        }
                    }
                    else
                    {
                        allowedEffect = DragDropEffects.None;
                    }
				}
                else if(e.Data.GetDataPresent("FileDrop"))
                {
                    allowedEffect = DragDropEffects.Copy;
                }
				else
				{
					allowedEffect = DragDropEffects.None;
				}
			}
			e.Effects = allowedEffect;
		}

		void TreeView_DragEnter(object sender, DragEventArgs e)
		{
			// Enter and over use the same rules, so the effect is checked again on every move.
			SetDragDropEffectsFromDragEvent(e);
			e.Handled = true;
		}

		void TreeView_DragOver(object sender, DragEventArgs e)
		{
			SetDragDropEffectsFromDragEvent(e);
			e.Handled = true;
		}

        /// <summary>
        /// Hover-to-expand during a drag. The first call only records the node. Each later call
        /// over the same node checks the time, and once HoverExpandMilliseconds has passed it
        /// selects the node, expanding it if it has children, on every drag-over after that. Moving
        /// to another node, or off every node, restarts the timing. Example: at 1000 ms, hovering
        /// 1.2 s opens a folder; 0.5 s does not.
        /// </summary>
        private void TreeView_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (_LastTreeHoverTarget == null)
            {
                _LastTreeHoverTarget = FindTreeViewItemUnderMouse(LibraryTreeView.Items, e.GetPosition);
                _LastTreeHoverTime = DateTime.Now;
                return;
            }
            IconTreeViewItem hovered = FindTreeViewItemUnderMouse(LibraryTreeView.Items, e.GetPosition);
            DateTime now = DateTime.Now;
            if (hovered != null && hovered.Equals(_LastTreeHoverTarget))
            {
                // select and expand a node the mouse has hovered over for long enough
                if (now.Subtract(_LastTreeHoverTime).TotalMilliseconds > Glob.Get().HoverExpandMilliseconds)
                {
                    _ControlApp.TreeSelectionChanged((uint)hovered.Tag);
                    if (hovered.HasItems)
                    {
                        hovered.IsExpanded = true;
                    }
                }
            }
            else
            {
                _LastTreeHoverTarget = hovered;
                _LastTreeHoverTime = now;
            }
        }

		void TreeView_Drop(object sender, DragEventArgs e)
        {
            // The drag start item is cleared first, so a new drag needs a fresh mouse-down.
            _TreeViewDragStartItem = null;
			IconTreeViewItem item = FindTreeViewItemUnderMouse(LibraryTreeView.Items, e.GetPosition);
			if(item == null || _ControlApp.ComThreadActive == true)
			{
				return;
			}
			if(e.Data.GetDataPresent("ListPatchItems"))
			{
				object o = e.Data.GetData("ListPatchItems");
				List<Patch> pl = o as List<Patch>;
				// Patches go to the node under the pointer, by its tag.
				_ControlApp.DropPatchlistOnAssetNode(pl, (uint)(item.Tag));
			}
			else if(e.Data.GetDataPresent("AssetNode"))
			{
				object o = e.Data.GetData("AssetNode");
				_ControlApp.DropNodeOnNode(o as AssetNode, (uint)(item.Tag));
			}
            else if(e.Data.GetDataPresent("FileDrop"))
            {
                string[] filenames = (string[])e.Data.GetData("FileDrop");
                foreach(string filename in filenames)
                {
                    if(filename.EndsWith(".syx"))
                    {
                        List<Patch> pl = null;
                        if(_ControlApp.GetPatchListFromSysExFile(filename, out pl))
                        {
                            if(pl.Count != 0)
                            {
                                // Patches from a .syx file go in at index 0 of the target node.
                                // Every file, matched or not, then selects the target node.
                                _ControlApp.DropSysexPatches(0, ref pl, (uint)(item.Tag));
                            }
                        }
                    }
                    _ControlApp.TreeSelectionChanged((uint)(item.Tag));
                }
            }

		}
        #endregion

        #endregion

        #endregion

        #region Up Button suspension

        private void SuspendUpDownButtons(int ms)
        {
            // Builds a ButtonSuspendTimer from the duration and the up and down buttons; only the
            // newest is kept in the field.
            List<Button> lb = new List<Button>() { upButton, downButton };
            ButSuspendTimer = new ButtonSuspendTimer(ms, lb);
        }
        #endregion

        #endregion

        #region common code

        public void NIY(string what)
        {
            string message = what + " - not implemented yet";
            MessageBox.Show(message);
        }

        /// <summary>
        /// Movement on either axis up to the system minimum drag distance counts. Both points must
        /// be window-relative, from GetPosition(null), as the mouse-down handlers record them.
        /// Example with both minimums at 4: a move of (3,3) is false and (0,4) is true.
        /// </summary>
        public static bool IsSignificantMovement(Point start, MouseEventArgs e)
		{
			Point end = e.GetPosition(null);
            Vector dif = start - end;
			double x = Math.Abs(dif.X);
			double y = Math.Abs(dif.Y);
			if(x >= SystemParameters.MinimumHorizontalDragDistance ||
				y >= SystemParameters.MinimumVerticalDragDistance)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Depth-first search, with an explicit stack, for a FrameworkElement with the given Name
		/// and type; the root itself is checked first. Children that are not FrameworkElements are
		/// not searched. Children are pushed in order and popped last-first, so later children are
		/// searched before earlier ones. It returns null when nothing matches.
		/// </summary>
		private static T FindDescendentByNameAndType<T>(string name, FrameworkElement root) where T:DependencyObject
		{
			Stack<FrameworkElement> searchStack = new Stack<FrameworkElement>();
			searchStack.Push(root);
			while(searchStack.Count > 0)
			{
				FrameworkElement current = searchStack.Pop();
				if(current is T && current.Name == name)
				{
					return current as T;
				}
				int childCount = VisualTreeHelper.GetChildrenCount(current);
				for(int index = 0; index < childCount; index++)
				{
					DependencyObject child = VisualTreeHelper.GetChild(current, index);
					if(child is FrameworkElement)
					{
						searchStack.Push(child as FrameworkElement);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Walks up the visual tree starting with the element itself and returns the first element
		/// of type T, or null at the top.
		/// </summary>
		private static T FindFirstAncestorOfType<T>(DependencyObject current) where T:DependencyObject
		{
			do
			{
				if(current is T)
				{
					return (T)current;
				}
				current = VisualTreeHelper.GetParent(current);
			}
			while(current != null);
			return null;
		}

        #region Selector UpDown

        /// <summary>
        /// Same signature as GetPosition on mouse and drag event args, so either can be passed.
        /// </summary>
        delegate Point GetPositionDelegate(IInputElement element);
        /// <summary>
        /// Returns the selected indices in selection order, with the lowest and highest. Example:
        /// selecting rows 5, 2 and 9 gives [5, 2, 9], lo 2 and hi 9. With no selection it returns
        /// null and both bounds are -1.
        /// </summary>
        List<int> GetSelectedListIndices(ListView lv, out int lo, out int hi)
        {
            if (lv.SelectedItems.Count == 0)
            {
                lo = hi = -1;
                return null;
            }
            int minindex = int.MaxValue;
            int maxindex = int.MinValue;
            List<int> selected = new List<int>();

            foreach (object o in lv.SelectedItems)
            {
                int ix = lv.Items.IndexOf(o);
                minindex = Math.Min(minindex, ix);
                maxindex = Math.Max(maxindex, ix);
                selected.Add(ix);
            }
            lo = minindex;
            hi = maxindex;
            return selected;
        }

        /// <summary>
        /// Grab is enabled whenever the hardware is connected and the thread idle. Up and down
        /// depend on where the active patch sits in the list as currently sorted and filtered.
        /// Example with five rows: active at 0 disables up and enables down; active at 4 enables up
        /// and disables down. No active patch in view leaves both disabled; disconnected or busy
        /// leaves all three disabled.
        /// </summary>
        public void UpdateUpDownGrabButtonState()
        {
            // check we are not at the top of the list - if actual item then disable the up button
            bool upstate = false;
            bool downstate = false;
            bool grabstate = false;


            if (CInteropAccessor.Get().IsConnectedToHardware() && _ControlApp.ComThreadActive == false)
            {
                grabstate = true;

                int index = 0;
                foreach (Patch p in LibraryListView.Items)
                {
                    if (p.IsActivePatch == true)
                    {
                        upstate = (index == 0) ? false : true;
                        downstate = (index < LibraryListView.Items.Count - 1) ? true : false;
                        break;
                    }
                    ++index;
                }
            }
            upButton.IsEnabled = upstate;
            downButton.IsEnabled = downstate;
            grabButton.IsEnabled = grabstate;
        }

        /// <summary>
        /// Loads the neighbor of the active patch in display order. The break skips ++index, so
        /// index ends at the active patch's position. With no active patch the loop ends at Count:
        /// -1 then loads the last row, and +1 goes past the end and returns. Example: 10 rows with
        /// the active one at 3; +1 loads row 4.
        /// </summary>
        void SelectAndLoadAdjacentItem(int dir)
        {
            int index;
            bool found = false;
            Patch cp = null;
            for (index = 0; found == false && index < LibraryListView.Items.Count; ++index)
            {
                cp = LibraryListView.Items[index] as Patch;
                if (cp.IsActivePatch == true)
                {
                    found = true;
                    break;
                }
            }
            index += dir; // add or take from index
            if(index < 0 || index >= LibraryListView.Items.Count)
            {
                return;
            }
            cp = LibraryListView.Items[index] as Patch;

            LibraryListView.ScrollIntoView(cp);
            _ControlApp.SendPatchToRam(ref cp, false);
            _ControlApp.SetAsActivePatch(cp);

            // update item buttons
            UpdateMenuStates();
        }
        #endregion

        /// <summary>
        /// Searches the items from last to first, each item's children before the item itself. A
        /// node's descendant bounds include its children, so checking children first returns the
        /// deepest node. It returns null when no node is under the pointer.
        /// </summary>
        private IconTreeViewItem FindTreeViewItemUnderMouse(ItemCollection start, GetPositionDelegate getPosition)
        {
            IconTreeViewItem match = null;
            int ix = start.Count;

            while (match == null && ix-- > 0)
            {
                IconTreeViewItem item = start.GetItemAt(ix) as IconTreeViewItem;
                if (item.HasItems)
                {
                    match = FindTreeViewItemUnderMouse(item.Items, getPosition);
                }

                if (match == null)
                {
                    UIElement target = item as UIElement;
                    if (IsMouseOverTarget(target, getPosition))
                    {
                        match = item;
                    }
                }
            }
            return match;
        }

        private bool IsMouseOverTarget(Visual target, GetPositionDelegate getPosition)
        {
            // The bounds of the target and its descendants, in the target's own coordinates, are
            // compared with the pointer position relative to the target.
            Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
            Point mousePos = getPosition((IInputElement)target);
            return bounds.Contains(mousePos);
        }

        #region Focus
        /// <summary>
        /// Walks up from the window's focused element and returns the type name of the first
        /// ancestor whose type name equals the tree's or the list's. It returns null when focus is
        /// elsewhere or nothing has focus.
        /// </summary>
        private string FindFocusContainer()
        {
            string treeTypeName = LibraryTreeView.GetType().Name;
            string listTypeName = LibraryListView.GetType().Name;
            DependencyObject focused = FocusManager.GetFocusedElement(this) as DependencyObject;
            if (focused != null)
            {
                do
                {
                    string typeName = focused.GetType().Name;
                    if (typeName == treeTypeName || typeName == listTypeName)
                    {
                        return typeName;
                    }
                    focused = VisualTreeHelper.GetParent(focused);
                }
                while (focused != null);
            }
            return null;
        }

        public bool TreeViewHasFocus()
        {
            // Compares against a fixed type name, so it is true only if the tree control's type is
            // named exactly TreeView.
            return FindFocusContainer() == "TreeView";
        }

        public bool ListViewHasFocus()
        {
            // Likewise true only if the list control's type is named exactly ListView.
            return FindFocusContainer() == "ListView";
        }
        #endregion

        #region Trace and drag support

        public static void MBoxTrace2(string context, string datum)
        { // show some text
            // Shows the two strings joined in one message box.
            string mbtxt = context + datum;
            MessageBox.Show(mbtxt, "UNL Trace");
        }
        public static void MBoxTrace4(string context1, string datum1, string context2, string datum2)
        { // show some text
            string mbtxt = context1 + datum1 + context2 + datum2;
            MessageBox.Show(mbtxt, "UNL Trace");
        }

        #region Drag and drop support
        /// <summary>
        /// Writes the patches as raw sysex bytes to the named file in the internet cache folder and
        /// returns the path. Any exception is swallowed: the path is still returned, but
        /// _lastFileDragged changes only when the write succeeds.
        /// </summary>
        private string CreateTempFileForDrag(List<Patch> plist, string FileName)
        {
            // Note we are using the Windows Internet cache folder - this is not deleted with the profile. 
            // Only use this where the system really requires a real file to be dragged.
            // The last created file is deleted on the next drag outwards.
            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache) + "\\" + FileName;
            
            // cleanup temp file
            if (_lastFileDragged != null)
            {
                CleanupTempFileForDrag(_lastFileDragged);
            }
            try
            {
                using (FileStream sw = File.Create(folder))
                {
                    byte[] bytes = _ControlApp.GetSysExRawDataFromPatchList(plist);
                    sw.Write(bytes, 0, bytes.Length);
                }
                _lastFileDragged = folder;
            }
            catch (NotImplementedException )
            {
            }
            catch (Exception )
            {
            }
            return folder;
        }

        private void CleanupTempFileForDrag(string filePath)
        {
            // Wrapped in exception - if its locked for some reason, we don't care
            try	
	        {	
		        // A file that no longer exists is skipped.
		        if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                } 
	        }
	        catch
	        {
            }
        }
        #endregion
        #endregion

        #endregion

    }
}
