/*
 * Keeps the library's asset model and its WPF views in step. The model is a flat list of AssetNode
 * objects, linked into a tree through Parent, FirstChild and Sibling. Selecting a tree node drives
 * the list: TreeSelectionChanged refills Assets with that node's patches and, for non-bank nodes,
 * the patches of its enabled descendants, then updates list columns and folder buttons. The Can*
 * predicates pick the focused view and check the permission flags of the affected nodes to decide
 * whether edit commands apply. Methods that touch WPF objects check for the GUI thread and re-run
 * themselves through the application dispatcher, some waiting for the result and some queueing the
 * work. Device banks are gathered while the tree is built, and their position in DeviceBankNodes
 * serves as the bank number for checksum, sync and flash-fill code.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using System.Linq;
using System;


namespace WinLibrarian
{
    public class AssetCollection
    {
       
        List<Patch> _PatchPasteBuffer = new List<Patch>();
        /// <summary>
        /// Filled by PopulateTreeView in AssetTree order, so index i is the i-th device bank.
        /// CalcChecksum and FindDevicePatch index it from 0, while SyncAssetInDeviceBank and
        /// FillBankData work with 1-based bank numbers.
        /// </summary>
        List<DeviceNode>       _DeviceBankNodes = new List<DeviceNode>();
        /// <summary>
        /// Holds every node in one list; the tree shape lives only in the Parent/FirstChild/Sibling
        /// links. PopulateTreeView needs this list in depth-first order, with each node after its
        /// parent.
        /// </summary>
        List<AssetNode>        _AssetTree;
        public CPasteBuffer    PasteBuffer = new CPasteBuffer();
        /// <summary>
        /// Set by TreeSelectionChanged; several Can* methods and SetFolderButtonStates dereference
        /// it without a null check.
        /// </summary>
        AssetNode              _CurrentAssetNode;
        /// <summary>
        /// Holds the patches shown for the current node; TreeSelectionChanged clears and refills
        /// it, and the add/remove helpers update it only when they change the current node.
        /// </summary>
        AssetList              _Assets;
        TreeView               _VisualTree;
        ListView               _VisualList;
        string                 _ContextType;
        string                 _ContextVal;
        /// <summary>
        /// Filled lazily by DefaultGrabFolder on first successful lookup.
        /// </summary>
        AssetNode              _GrabDepot;
        Window1                _MainWin;
        Patch                  _current_active_patch;
        /// <summary>
        /// Together with _current_dev_prog, names the device bank and program that
        /// PatchIsCurrentFlashSelection compares against.
        /// </summary>
        int                    _current_dev_bank;
        int                    _current_dev_prog;
        /// <summary>
        /// Holds the width the gen column had before MaybeHideColumns bound it to a helper field,
        /// so it can be restored when a non-terminal node is shown again.
        /// </summary>
        double                 _lastGenWidth;
       

        #region Public property accessors
        public Patch _CurrentActivePatch { get { return _current_active_patch; } set { _current_active_patch = value; } }
        public AssetNode CurrentAssetNode { get { return _CurrentAssetNode; } set { _CurrentAssetNode = value; } }
        public AssetList Assets { get { return _Assets; } set { _Assets = value; } }
        public List<AssetNode> AssetTree { get { return _AssetTree; } set { _AssetTree = value; } }
        public TreeView VisualTree { get { return _VisualTree; } set { _VisualTree = value; } }
        public ListView VisualList { get { return _VisualList; } set { _VisualList = value; } }
        public string ContextType { get { return _ContextType; } set { _ContextType = value; } }
        public string ContextVal { get { return _ContextVal; } set { _ContextVal = value; } }
        public int  _CurrentDevProg { get { return _current_dev_prog; } set { _current_dev_prog = value; } }
        public int  _CurrentDevBank { get { return _current_dev_bank; } set { _current_dev_bank = value; } }
        public List<DeviceNode> DeviceBankNodes { get { return _DeviceBankNodes; } }
        public Window1 MainWindow { get { return _MainWin; } set { _MainWin = value; } }
        #endregion
        #region Class derived property accessors
        /// <summary>
        /// Takes the parent of the first recorded device bank; null until PopulateTreeView has
        /// recorded at least one.
        /// </summary>
        public AssetNode DeviceRoot { get { return (_DeviceBankNodes.Count>0 ? _DeviceBankNodes[0].Parent : null); } }
        /// <summary>
        /// Searches linearly with Equals and returns the 0-based position in DeviceBankNodes, or -1
        /// when the node is not a recorded device bank.
        /// </summary>
        public int GetDeviceNodeBankNo(DeviceNode node)
        {
            int i;
            int ret = -1;
            int count = DeviceBankNodes.Count;

            for (i = 0; i < count; i++)
            {
                DeviceNode test = DeviceBankNodes[i];
                if (test.Equals(node))
                {
                    ret = i;
                    break;
                }
            }
            return (ret);
        }
        #endregion

        #region Methods to test current selections
        /// <summary>
        /// Fails on the first patch whose parent node (looked up by ParentId) disallows removing
        /// contents; an empty list passes.
        /// </summary>
        bool TestPatchSelectionDeletable(IList<object> items)
        {
            foreach (var item in items)
            {
                Patch p = item as Patch;
                AssetNode n = FindAssetNodeById(p.ParentId);
                if ( ! n.CanRemoveContents)
                    return (false);
            }
            return (true);
        }
        /// <summary>
        /// True when every patch's ParentId equals the node's Id; an empty list counts as true.
        /// </summary>
        public bool NodeIsCommonParent(AssetNode node, List<Patch> plist)
        {
            foreach (var item in plist) {
                if (item.ParentId != node.Id)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Stops at the first selected patch whose parent node is a DeviceNode.
        /// </summary>
        public bool SelectionContainsDevicePatch()
        {
            bool result = false;
            List<Patch> pl = GetSelectedPatchList();
            foreach (var v in pl) {
                AssetNode node = FindAssetNodeById(v.ParentId);
                if (node is DeviceNode) {
                    result = true;
                    break;
                }
            }
            return (result);
        }
        /// <summary>
        /// Rejects a drag as soon as any source node is a bank or lacks remove or modify
        /// permission; an empty list is allowed.
        /// </summary>
        public bool CanMoveDragSelection(List<Patch> plist)
        {
            foreach (var item in plist) {
                AssetNode node = FindAssetNodeById(item.ParentId);
                if (node.Type == AssetType.Bank || ! node.CanRemoveContents || ! node.CanModifyContents) 
                    return false;
            }
            return true;
        }
        /// <summary>
        /// An empty selection is not modifiable; otherwise every selected patch's parent must allow
        /// content changes.
        /// </summary>
        public bool CanModifySelectedPatches()
        {
            bool ret = true;
            if (_VisualList.SelectedItems.Count <= 0)
                ret = false;
            else {
                foreach (var item in _VisualList.SelectedItems) {
                    Patch p = item as Patch;
                    AssetNode sourceNode = FindAssetNodeById(p.ParentId);
                    if (!sourceNode.CanModifyContents) {
                        ret = false;
                        break;
                    }
                }
            }
            return (ret);
        }
        /// <summary>
        /// The current node must be unlocked, deletable and modifiable at the same time.
        /// </summary>
        public bool CanModifySelectedNode()
        {
            bool ret = false;
            AssetNode n = CurrentAssetNode;
            if ( ! n.Locked && n.CanDelete && n.CanModify)
                ret = true;
            return (ret);
        }
        /// <summary>
        /// Defaults to true when neither view has focus, whereas the cut and copy checks default to
        /// false.
        /// </summary>
        public bool CanModifySelection()
        {
            bool ret = true;
            if (MainWindow.ListViewHasFocus())
                ret = CanModifySelectedPatches();
            else if (MainWindow.TreeViewHasFocus())
                ret = CanModifySelectedNode();
            return (ret);
        }
        /// <summary>
        /// Needs at least one selected row, and every selected patch must come from a node that
        /// allows its contents to be removed.
        /// </summary>
        public bool CanCutSelectedPatches()
        {
            return (_VisualList.SelectedItems.Count > 0 && TestPatchSelectionDeletable(_VisualList.SelectedItems as IList<Object>));
        }
        public bool CanCutSelectedNode()
        {
            AssetNode n = CurrentAssetNode;
            return (n.CanDelete);
        }
        public bool CanCutSelection()
        {
            bool ret = false;
            if (MainWindow.ListViewHasFocus())
                ret = CanCutSelectedPatches();
            else if (MainWindow.TreeViewHasFocus())
                ret = CanCutSelectedNode();
            return (ret);
        }
        public bool CanCopySelectedPatches()
        {
            return (_VisualList.SelectedItems.Count > 0);
        }
        /// <summary>
        /// Only terminal nodes that are not flagged NoCopy can be copied from the tree.
        /// </summary>
        public bool CanCopySelectedNode()
        {
            return (_CurrentAssetNode.IsTerminal && !_CurrentAssetNode.NoCopy);
        }
        public bool CanCopySelection()
        {
            bool ret = false;
            if (MainWindow.ListViewHasFocus())
                ret = CanCopySelectedPatches();
            else if (MainWindow.TreeViewHasFocus())
                ret = CanCopySelectedNode();
            return (ret);
        }
        /// <summary>
        /// A node-type buffer pastes into a node that accepts either contents or subfolders. A
        /// patch-list buffer needs a node that accepts contents. An empty buffer never pastes.
        /// </summary>
        public bool CanPasteSelection()
        {
            // recall that functionality hinges on the type of the Paste Buffer
            bool ret = false;
            AssetNode n = CurrentAssetNode;
            if ( ! PasteBuffer.IsEmpty ) {
                if (PasteBuffer.Type == CPasteBuffer.PasteType.AssetNode) {
                    if (n.CanAddContents || n.CanAddSubfolder) {
                        ret = true;
                    }
                } 
                else if (PasteBuffer.Type == CPasteBuffer.PasteType.PatchList) {
                    if (n.CanAddContents) {
                        ret = true;
                    }
                }
            }
            return (ret);
        }
        /// <summary>
        /// Delete uses exactly the same rules as cut, for the selection, the node and the patches
        /// alike.
        /// </summary>
        public bool CanDeleteSelection()
        {
            return (CanCutSelection());
        }
        public bool CanDeleteSelectedNode()
        {
            return (CanCutSelectedNode());
        }
        public bool CanDeleteSelectedPatches()
        {
            return (CanCutSelectedPatches());
        }
        /// <summary>
        /// Applies the deletability test to a list supplied by the caller instead of the list view
        /// selection.
        /// </summary>
        public bool xCanDeleteSelection(List<Patch> plist)
        {
            return (TestPatchSelectionDeletable(plist.Cast<Object>().ToList()));
        }
        /// <summary>
        /// Returns the first node flagged IsGrabDepot and caches it. If no node has the flag, it
        /// returns null and scans again on the next access.
        /// </summary>
        public AssetNode DefaultGrabFolder
        {
            get {
                if (_GrabDepot == null) {
                    foreach (var item in AssetTree) {
                        if (item.IsGrabDepot) {
                            _GrabDepot = item;
                            break;
                        }
                    }
                }
                return _GrabDepot;
            }
        }
        #endregion
        #region Selection and Refresh
        /// <summary>
        /// Reloads the list by re-running the tree selection for the selected tree item; it does
        /// not switch threads itself.
        /// </summary>
        public void CallRefresh()
        {
            IconTreeViewItem item = VisualTree.SelectedItem as IconTreeViewItem;
            TreeSelectionChanged((uint)item.Tag);
        }
        /// <summary>
        /// When called off the GUI thread, the reload is queued with BeginInvoke, so the caller
        /// returns before Assets has been rebuilt.
        /// </summary>
        public void Refresh()
        {

            IconTreeViewItem item ;
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    IconTreeViewItem item2 = VisualTree.SelectedItem as IconTreeViewItem;
                    TreeSelectionChanged((uint)item2.Tag);
                }));
            }
            else
            {
                item = VisualTree.SelectedItem as IconTreeViewItem;
                TreeSelectionChanged((uint)item.Tag);
            }
        }
        /// <summary>
        /// Switches the tree to the patch's parent node, then selects and scrolls to the list row
        /// whose Uid matches; it compares by Uid, not by reference. Off the GUI thread the whole
        /// call is queued and returns at once.
        /// </summary>
        public void SetSelectedPatch(Patch p)
        {
            if (!App.OnGUIThread()) {
                Action action = new Action(() =>
                {
                    SetSelectedPatch(p);
                });
                Application.Current.Dispatcher.BeginInvoke(action);
                return;
            }
            // Already on the GUI thread here, so the tree selection and the refill of Assets run
            // synchronously before the rows are scanned.
            TreeSelectionChanged(p.ParentId);
            _VisualList.SelectedItems.Clear();
            int index = 0;
            foreach (var it in _VisualList.Items) {
                Patch pp = it as Patch;
                if (pp.Uid == p.Uid) {
                    _VisualList.SelectedIndex = index;
                    _VisualList.ScrollIntoView(it);
                    break;
                }
                index++;
            }
        }
        public static List<uint> PlistToUidList(List<Patch> plist)
        {
            List<uint> res = new List<uint>();
            foreach (var p in plist) {
                res.Add(p.Uid);
            }
            return res;
        }
        /// <summary>
        /// Rebuilds the list selection from Uids: each Uid selects at most the first row that
        /// matches, and Uids with no matching row are skipped. Off the GUI thread the call is
        /// queued with the same list.
        /// </summary>
        public void SetVisualSelectionFromPatchIdList(List<uint> UidList)
        {
            if (!Application.Current.Dispatcher.CheckAccess()) {
                Application.Current.Dispatcher.BeginInvoke((Action<List<uint>>)SetVisualSelectionFromPatchIdList, UidList);
                return;
            }
            _VisualList.SelectedItems.Clear();
            foreach (var item in UidList) {
                int index = 0;
                foreach (var elem in _VisualList.Items) {
                    Patch t = elem as Patch;
                    if (t.Uid == item) {
                        _VisualList.SelectedItems.Add(elem);
                        break;
                    }
                    index++;
                }
            }
        }
        #endregion
        #region Selection-related methods
        /// <summary>
        /// Copies the selected rows in SelectedItems order. Unlike GetSelectedPatch it does not
        /// switch threads, so it must be called on the GUI thread.
        /// </summary>
        public List<Patch> GetSelectedPatchList()
        {
            List<Patch> plist = new List<Patch>();
            foreach (var item in VisualList.SelectedItems)
            {
                plist.Add(item as Patch);
            }
            return (plist);
        }
        /// <summary>
        /// Uses a blocking Dispatcher.Invoke off the GUI thread so the caller still gets the value.
        /// It returns only the single SelectedItem, even when several rows are selected.
        /// </summary>
        public Patch GetSelectedPatch()
        {
            Patch pp = null;
            if (!App.OnGUIThread()) {
                Func<Patch> invoker = () => { return (GetSelectedPatch()); };
                pp = (Patch)Application.Current.Dispatcher.Invoke(invoker);
            }
            else {
                pp = _VisualList.SelectedItem as Patch;
            }

            return pp;
        }
        public int GetFirstSelectedIndex()
        {
            return (_VisualList.SelectedIndex);
        }
        #endregion

        #region Misc. patch methods
        /// <summary>
        /// True only when hardware is connected, the patch lives in a device bank, that bank's
        /// number equals _CurrentDevBank and the patch's Index equals _CurrentDevProg.
        /// </summary>
        private bool PatchIsCurrentFlashSelection(Patch p)
        {
            CInteropDevice dev = CInteropAccessor.Get();
            if ( dev.IsConnectedToHardware()) {
                AssetNode src_node = FindAssetNodeById(p.ParentId);
                if (src_node is DeviceNode && src_node.GetBankno() == _CurrentDevBank && p.Index == _CurrentDevProg) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Puts each patch back into the node named by its ParentId. If that slot is the program
        /// currently loaded on the device, the patch is also sent to RAM. The view refreshes once,
        /// after all patches are added.
        /// </summary>
        public void AddMiscPatches(ref List<Patch> plist)
        {
            foreach (var item in plist) {
                AssetNode n = FindAssetNodeById(item.ParentId);
                n.AddPatch(item);
                if (PatchIsCurrentFlashSelection(item)) {   // We paste-over current RAM (if appropriate)
                    Patch.SendToRam(item);
                }

            }
            Refresh();
        }
        /// <summary>
        /// Removes each patch by Uid from its parent node. When the removed patch occupies the
        /// device's current program slot, a fresh CNullPatch clone is sent to RAM in its place.
        /// </summary>
        public void RemoveMiscPatches(ref List<Patch> plist)
        {
            foreach (var item in plist) {
                AssetNode n = FindAssetNodeById(item.ParentId);
                n.RemovePatchByUid(item.Uid);
                if (PatchIsCurrentFlashSelection(item)) {   // We paste-over current RAM (if appropriate)
                    Patch allzero = CNullPatch.Clone();
                    Patch.SendToRam(allzero);
                }
            }
            Refresh();
        }
        /// <summary>
        /// Device banks first need confirmation from COpCheck; if it is declined, nothing changes.
        /// Then RemovePatchByIndex is called for every program index from 0 to NumProgsPerBank-1.
        /// </summary>
        public void ResetBank(AssetNode bank)
        {
            if (bank is DeviceNode) {
                bool proceed = COpCheck.CheckFlashWriteOperation("Reset Bank", true);
                if ( ! proceed) {
                    return;
                }
            }
            for (int i = 0; i < Glob.Get().NumProgsPerBank; i++) {
                bank.RemovePatchByIndex(i);
            }
            Refresh();
        }
        /// <summary>
        /// A null node means the current node. Only the first patch with a matching Uid is removed.
        /// It is also taken out of Assets when the node is current, so the visible list stays in
        /// step.
        /// </summary>
        public void RemovePatchFromAssetNode(AssetNode node, uint uid)
        {
            if (node == null)
                node = CurrentAssetNode;
            foreach (Patch p in node.Patches) {
                if (p.Uid == uid) {
                    // The break right after Remove is required, because changing a List during
                    // foreach would throw on the next iteration.
                    node.Patches.Remove(p);
                    if (node == CurrentAssetNode) {
                        Assets.Remove(p);
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// An unknown tag is ignored. Assets is not updated, so the list shows the patch only after
        /// a refresh.
        /// </summary>
        public void AddPatchToAssetTree(Patch patch, uint tag)
        {
            AssetNode parent = FindAssetNodeById(tag);
            if (parent != null)
            {
                parent.Patches.Add(patch);
            }
        }
        /// <summary>
        /// Builds a new Patch from the source's Index, Name, GenIx, CatIx and StringPatch rather
        /// than inserting the source object. A negative index is ignored, and an index past the end
        /// appends: index 10 in a 4-item list adds at position 4.
        /// </summary>
        public void InsertAssetInAssetList(int index, Patch src)
        {
            if (index < 0)
                return;
            Patch p = new Patch(src.Index, src.Name, src.GenIx, src.CatIx);
            p.StringPatch = src.StringPatch;
            if (index >= Assets.Count) {
                Assets.Add(p);
            } else {
                Assets.Insert(index, p);
            }
            
            
        }
        /// <summary>
        /// The patch is added to Assets only when node is the current node, which a null node
        /// means.
        /// </summary>
        public void AddAssetToAssetList(AssetNode node, Patch src)
        {
            if (node == null) {
                CurrentAssetNode.AddPatch(src);
            } else {
                node.AddPatch(src);
            }
            if (node == null || node == CurrentAssetNode) {
                Assets.Add(src);
            }
        }
        /// <summary>
        /// Cuts off patches beyond NumProgsPerBank: with 128 programs per bank and 130 patches,
        /// RemoveRange(128, 2) drops the last two.
        /// </summary>
        public void TruncateToMaxBankSize(AssetNode bank)
        {
            int max_size = Glob.Get().NumProgsPerBank;
            int bcount = bank.Patches.Count;
            if (bcount > max_size)
                bank.Patches.RemoveRange(max_size, bcount - max_size);

        }
        // when we are initializing Assets, we pad banks
        // up to a full set of patches -
        public void PadBankWithNullPatches(AssetNode bank)
        {
            // Only Bank-type nodes are padded; each appended clone takes its position in the list
            // as its Index and the bank's Id as its ParentId.
            if (bank.Type == AssetType.Bank) {
                while (bank.Patches.Count < Glob.Get().NumProgsPerBank) { 
                    Patch pinit = CNullPatch.Clone();
                    pinit.Index = bank.Patches.Count;
                    pinit.ParentId = bank.Id;
                   
                    // During PopulateTreeView a device bank has just been added, so
                    // DeviceBankNodes.Count is its 1-based number; for the third device bank,
                    // Count is 3. A non-device bank gets the number of device banks seen so far.
                    pinit.SetActualBanknoAndPrognoInSysex(DeviceBankNodes.Count, pinit.Index);
                    bank.Patches.Add(pinit);
                }
            }
        }
        #endregion

        #region AssetNode, TreeView and List manipulation
        /// <summary>
        /// Works in two passes over AssetTree. The first records device banks, pads and truncates
        /// every bank to NumProgsPerBank, and finds the deepest level. The second creates one
        /// IconTreeViewItem per node and attaches it under the most recent item one level up.
        /// Nothing happens when the tree is empty or no TreeView is set.
        /// </summary>
        public void PopulateTreeView()
        {
            if (AssetTree.Count == 0 || VisualTree == null)
                return;
            VisualTree.Items.Clear();
            int deepest_depth = 0;
            ToolTipService.SetInitialShowDelay(VisualTree, 5000);
            foreach (AssetNode node in AssetTree) {
                if (node.Type == AssetType.Bank) {
                    if (node is DeviceNode) {
                        DeviceBankNodes.Add(node as DeviceNode);
                    }
                    PadBankWithNullPatches(node);
                    TruncateToMaxBankSize(node);
                }
                if (node.Depth > deepest_depth)
                    deepest_depth = node.Depth;
            }
            // lastVisNodes[d] holds the latest item created at depth d. For the order Root(0),
            // A(1), A1(2), B(1), the item A1 goes under lastVisNodes[1]=A, and B goes under
            // lastVisNodes[0]=Root.
            IconTreeViewItem[] lastVisNodes = new IconTreeViewItem[deepest_depth+1];
            int index = 0;
            while (index < AssetTree.Count) {
                AssetNode node = AssetTree.ElementAt(index++);
                // This is where we add a node to TreeView
                IconTreeViewItem newNode = new IconTreeViewItem();
                newNode.HeaderText = node.Name;
                // The node Id stored in Tag is how every later lookup, such as
                // FindTreeViewItemByTag and TreeSelectionChanged, maps a visual item back to its
                // AssetNode.
                newNode.Tag  = node.Id;
                string tooltip = node.Tooltip;
                if (tooltip != null) {
                    newNode.ToolTip = tooltip;
                    ToolTipService.SetInitialShowDelay(newNode, Glob.Get().TreeTooltipDelay);
                }
                // Add a callback to allow rename support- but only for 
                // those nodes that we own... (hack).
                if (node.CanModify) {
                    newNode.TreeEditEvent += this._MainWin._TreeEditEventCallback;
                }
                // Depth 0 and 1 are drawn as headers: larger font and no icon. Synth nodes start
                // collapsed and disabled, device nodes keep the default expansion, and others open
                // expanded. A disabled item also stops ShowAllPatches from descending into its
                // children.
                if (node.Depth < 2) {
                    newNode.FontSize = 14.0;
                    newNode.Icon = null;
                    if (node is SynthNode) {
                        newNode.IsExpanded = false;
                        newNode.IsEnabled = false;
                    } else if (node is DeviceNode) {
                    } else {
                        newNode.IsExpanded = true;
                    }
                } else {
                    newNode.Icon = Glob.Get().GetFolderIcon(node.GetIconType());
                    newNode.FontSize = 12.0;
                }
                int cur_depth = node.Depth;
                if (cur_depth == 0)
                    VisualTree.Items.Add(newNode);
                else
                    lastVisNodes[cur_depth-1].Items.Add(newNode);
                lastVisNodes[cur_depth] = newNode;
            }
        }
        #endregion
        #region AssetTree manipulation methods

        /// <summary>
        /// Unlinks the node from its parent's sibling chain and then removes it from the flat list.
        /// If it is the first child, the parent's FirstChild moves to the next sibling; otherwise
        /// its predecessor's Sibling is pointed past it. The node must exist and have a parent.
        /// </summary>
        public void DeleteAssetNodeFromAssetTree(uint id)
        {
            int index = FindAssetNodeIndexById(id);
            AssetNode node = _AssetTree[index];
            AssetNode parent = node.Parent;

            // The first test to verify whether we need to splice
            //  our sibling chain for our parent
            if (parent.FirstChild.Id == id) {
                parent.FirstChild = node.Sibling;
            } else {
                int spliceout;
                spliceout = FindAssetNodeIndexWithSiblingId(id);
                _AssetTree[spliceout].Sibling = node.Sibling;
            }
            _AssetTree.RemoveAt(index);
        }

        /// <summary>
        /// Off the GUI thread it blocks with Invoke, so the item is gone before the call returns.
        /// Items whose parent is not an IconTreeViewItem, such as top-level items, are left in
        /// place.
        /// </summary>
        public void DeleteTreeViewItemFromTreeView(uint tag)
        {
            if (!App.OnGUIThread()) {
                Action action = new Action(() =>
                {
                    DeleteTreeViewItemFromTreeView(tag);
                });
                Application.Current.Dispatcher.Invoke(action);
                return;
            }
            IconTreeViewItem node = FindTreeViewItemByTag(tag);
            if (node != null) {
                IconTreeViewItem parent = node.Parent as IconTreeViewItem;
                if (parent != null)
                {
                    ItemCollection col = parent.Items;
                    int index = 0;
                    foreach (var item in col)
                    {
                        IconTreeViewItem elem = item as IconTreeViewItem;
                        if (elem.Equals(node))
                        {
                            break;
                        }
                        index++;
                    }
                    col.RemoveAt(index);
                }
            }
        }
        #endregion

        #region FindTreeView etc methods
        /// <summary>
        /// Searches the whole visual tree for the item whose Tag equals the asset Id, blocking on
        /// the dispatcher when called off the GUI thread.
        /// </summary>
        public IconTreeViewItem FindTreeViewItemByTag(uint AssetId)
        {
            IconTreeViewItem iti;
            if (!App.OnGUIThread()) {
                Func<IconTreeViewItem> invoker = () => { return (FindTreeViewItemByTag(AssetId)); };
                iti = (IconTreeViewItem)Application.Current.Dispatcher.Invoke(invoker);
                return (iti);
            }
            else {
                iti = FindTreeViewItem(VisualTree.Items, AssetId);
                return iti;
            }
        }
        /// <summary>
        /// Checks each item, then recurses into its children before moving to the next sibling, so
        /// it returns the first match in depth-first order, or null.
        /// </summary>
        private IconTreeViewItem FindTreeViewItem(ItemCollection col, uint AssetId)
        {
            foreach (var item in col)
            {
                IconTreeViewItem iti = item as IconTreeViewItem;
                if ((uint)iti.Tag == AssetId)
                {
                    return (iti);
                }
                if (iti.HasItems)
                {
                    IconTreeViewItem iti2 = FindTreeViewItem(iti.Items, AssetId);
                    if (iti2 != null)
                    {
                        return (iti2);
                    }
                }
            }
            return null;
        }
        #endregion

        #region Visual AssetNode/Tree manipulation
        /// <summary>
        /// Collects names from the node up to the root, then joins them in reverse with '/' and
        /// leaves out the root's name. Root &gt; Library &gt; Strings gives [Strings, Library,
        /// Root], and the loop from i=1 down to 0 yields "Library/Strings"; selecting the root
        /// itself yields "".
        /// </summary>
        private string PathToNode(AssetNode node)
        {
            // first, we create an array of node names 
            // based on the path to the selected node in the AssetTree.
            // From that we create a Display path...
            List<string> AssetPath = new List<string>();
            for (; node != null; node = node.Parent)
            {
                AssetPath.Add(node.Name);
            }

            // Now we have a path in the AssetPath list in reverse order
            //  so we will form the proper path, omitting the name of the 
            //  root node...
            string display_location = "";
            for (int i = AssetPath.Count-2; i >= 0; i--)
           {
                if (i > 0)
                    display_location = display_location + AssetPath[i] + "/";
                else
                    display_location = display_location + AssetPath[i];
            }
            return display_location;
        }
        /// <summary>
        /// A node with no visual item counts as enabled; only an existing, disabled item returns
        /// false.
        /// </summary>
        private bool VisualNodeIsEnabled(uint id)
        {
            bool ret = true;
            IconTreeViewItem item = FindTreeViewItemByTag(id);
            if (item!=null && !item.IsEnabled)
                ret = false;
            return (ret);
        }
        /// <summary>
        /// Walks one sibling chain and shows each node's patches under its path. It recurses into a
        /// node's children only when that node's tree item is enabled, so a disabled node's own
        /// patches appear but its descendants' do not.
        /// </summary>
        private void ShowAllPatches(string PathToHere, AssetNode node)
        {
            for (; node != null; node = node.Sibling)
            {
                string NodePath = (PathToHere.Length > 0 ? PathToHere + '/' + node.Name : node.Name);
                if (node.Patches.Count > 0)
                    AddPatchListToDisplay(NodePath, node.Patches);
                if (VisualNodeIsEnabled(node.Id)) {
                    ShowAllPatches(NodePath, node.FirstChild);
                }
            }
        }
        private void AddPatchListToDisplay(string path, List<Patch> patches)
        {
            if (patches != null)
            {
                foreach (Patch patch in patches)
                {
                    // Each patch's Location is overwritten with the path of the node it is
                    // displayed under.
                    patch.Location = path;
                    Assets.Add(patch);
                }
            }
        }
        /// <summary>
        /// Changes the layout only when the location column's state must flip. A terminal node
        /// hides the location column and binds gen width to helperField2, saving the old width
        /// first. A non-terminal node rebinds the location column to helperField and restores the
        /// saved gen width. The index column is 40 wide for banks and hidden otherwise.
        /// </summary>
        private void MaybeHideColumns(AssetNode node)
        {
            if (node.IsTerminal && _MainWin.locationColumn.Width > 0.0)
            {
                _lastGenWidth = _MainWin.genColumn.ActualWidth;
                Binding b1 = new Binding { Source = _MainWin.helperField2, Path = new PropertyPath("ActualWidth") };
                BindingOperations.SetBinding(_MainWin.genColumn, GridViewColumn.WidthProperty, b1);
                _MainWin.locationColumn.Width = 0;
            }
            else if (!node.IsTerminal && _MainWin.locationColumn.Width == 0.0)
            {
                Binding b1 = new Binding { Source = _MainWin.helperField, Path = new PropertyPath("ActualWidth") };
                BindingOperations.SetBinding(_MainWin.locationColumn, GridViewColumn.WidthProperty, b1);
                _MainWin.genColumn.Width = _lastGenWidth;
            }
            if (node.Type == AssetType.Bank)
            {
                _MainWin.indexColumn.Width = 40.0;
            } else
            {
                _MainWin.indexColumn.Width = 0;
            }
        }
        /// <summary>
        /// Bank nodes list only their own patches, in program order, with sorting and filtering
        /// off. Other nodes also list all enabled descendants, with sorting and filtering on. The
        /// matching tree item is then selected, and its ancestors are expanded if it is not
        /// visible. A null node skips all of this but still updates the folder buttons.
        /// </summary>
        public void TreeSelectionChanged(AssetNode newnode)
        {
            if (newnode != null)
            {
                if (CurrentAssetNode != newnode)
                {
                    MaybeHideColumns(newnode);
                }
                CurrentAssetNode = newnode;
                Assets.Clear();
                string display_location = PathToNode(newnode);
                List<Patch> patches = newnode.Patches;
                if (newnode.Type == AssetType.Bank)
                {
                    AddPatchListToDisplay(display_location, patches);
                    MainWindow.EnableListSorting(false);
                    MainWindow.EnableListFilter(false);
                }
                else
                {
                    if (patches.Count > 0)
                    {
                        AddPatchListToDisplay(display_location, patches);
                    }
                    ShowAllPatches(display_location, newnode.FirstChild);
                    MainWindow.EnableListSorting(true);
                    MainWindow.EnableListFilter(true);
                }
                IconTreeViewItem item = FindTreeViewItemByTag(newnode.Id);
                item.IsSelected = true;
                if (!item.IsVisible)
                {
                    item.IsExpanded = true;
                    for (IconTreeViewItem parent = item.Parent as IconTreeViewItem; parent != null; parent = parent.Parent as IconTreeViewItem)
                    {
                        parent.IsExpanded = true;
                    }
                }
            }
            SetFolderButtonStates(CurrentAssetNode);
        }
        /// <summary>
        /// Off the GUI thread the call is queued with BeginInvoke and returns at once; an Id with
        /// no matching node is ignored.
        /// </summary>
        public void TreeSelectionChanged(uint tag)
        {
            if (!App.OnGUIThread()) {
                Action action = new Action(() =>
                {
                    TreeSelectionChanged(tag);
                });
                Application.Current.Dispatcher.BeginInvoke(action);
                return;
            }
            AssetNode n = FindAssetNodeById(tag);
            if (n != null) {
                TreeSelectionChanged(n);
            }
        }
        /// <summary>
        /// Selects whatever node the first top-level tree item refers to, provided the tree has any
        /// items.
        /// </summary>
        public void FirstSelection()
        {
            if (MainWindow.LibraryTreeView.Items.Count > 0) {
                IconTreeViewItem firstItem = (IconTreeViewItem)MainWindow.LibraryTreeView.Items[0];
                TreeSelectionChanged((uint)firstItem.Tag);
            }
        }
        /// <summary>
        /// The bank is a 0-based index into DeviceBankNodes, and a negative bank is treated as 0:
        /// bank -1, prog 5 returns the sixth patch of the first device bank.
        /// </summary>
        public Patch FindDevicePatch(int bank, int prog)
        {
            if (bank < 0)
                bank = 0;
            Patch p =  _DeviceBankNodes[bank].Patches[prog];
            return (p);
        }
        /// <summary>
        /// Clears the flag on the previously active patch before flagging the new one; passing null
        /// leaves no patch active and still updates the adorner.
        /// </summary>
        public void SetAsActivePatch(Patch p)
        {
            if (_CurrentActivePatch != null)
                _CurrentActivePatch.IsActivePatch = false;
            _CurrentActivePatch = p;
            if (p != null)
                p.IsActivePatch = true;
            MainWindow.SetActivePatchAdorner(p);
        }
        /// <summary>
        /// Buttons stay disabled for the root. Adding needs CanAddSubfolder on the node, and
        /// deleting needs the parent to allow removal and the node to be modifiable.
        /// </summary>
        private void SetFolderButtonStates(AssetNode node)
        {
            bool add_allowed = false;
            bool del_allowed = false;
            if (node.Parent != null)
            {
                if (node.CanAddSubfolder)
                    add_allowed = true;
                if (node.Parent.CanRemoveContents && node.CanModify)
                    del_allowed = true;
            }
            MainWindow.EnableFolderAddButton(add_allowed);
            MainWindow.EnableFolderDeleteButton(del_allowed);
        }
        /// <summary>
        /// Gives the position of the node in the flat AssetTree list, or -1;
        /// DeleteAssetNodeFromAssetTree uses this index directly.
        /// </summary>
        public int FindAssetNodeIndexById(uint id)
        {
            int index = 0;
            foreach (AssetNode node in AssetTree)
            {
                if (node.Id == id)
                {
                    return (index);
                }
                index++;
            }
            return -1;
        }
        /// <summary>
        /// Finds the node whose Sibling has the given Id, which is the predecessor that must be
        /// relinked when that sibling is removed; -1 if none.
        /// </summary>
        public int FindAssetNodeIndexWithSiblingId(uint id)
        {
            int index = 0;
            foreach (AssetNode node in AssetTree)
            {
                if (node.Sibling!=null && node.Sibling.Id == id) {
                    return (index);
                }
                index++;
            }
            return -1;
        }
        /// <summary>
        /// Blocks on the dispatcher off the GUI thread, and returns the first node with the Id or
        /// null.
        /// </summary>
        public AssetNode FindAssetNodeById(uint id)
        {
            AssetNode n = null;
            if (!Application.Current.Dispatcher.CheckAccess()) {
                Func<AssetNode> getter = () => { return (FindAssetNodeById(id)); };
                n = (AssetNode)Application.Current.Dispatcher.Invoke(getter);
            }
            else {
                foreach (AssetNode node in AssetTree) {
                    if (node.Id == id) {
                        n = node;
                        break;
                    }
                }
            }
            return (n);
        }
        #endregion
        #region Checksum code
        public void SyncAssetInDeviceBank(ref CSysExHelper seh)
        {
            // seh.BankNo is 1-based here, so BankNo 1 maps to DeviceBankNodes[0].
            DeviceNode bank = DeviceBankNodes[seh.BankNo-1];
            byte[] syx         = seh.Sysex;
            Patch pp = Patch.CreateFromSysex(ref syx);
            bank.SyncPatch(seh.ProgNo, pp);
        }

        /// <summary>
        /// The bank is a 0-based index here. A program index outside the bank gives 0, even in
        /// block mode. Block mode sums every patch checksum in the bank as uint; otherwise the
        /// single patch's checksum is returned.
        /// </summary>
        public uint CalcChecksum(int bank, int prog, bool block, CInteropDevice dev )
        {
            uint checksum = 0;
            AssetNode node = DeviceBankNodes[bank];

            if (node != null)
            {
                if (node.Patches == null || prog>=node.Patches.Count)
                    checksum = 0;
                else if (block)
                {
                    foreach (Patch p in node.Patches)
                    {
                        checksum += p.Checksum;
                    }
                }
                else
                {
                    checksum = node.Patches[prog].Checksum;
                }
            }
            return checksum;
        }
        #endregion
        #region Flash/RAM utility methods
        /// <summary>
        /// Replaces the bank's contents with howmany patches that all share seh.Name. For each
        /// program it stamps the bank and program numbers and the Flash destination into the
        /// helper's sysex, and stores the result as the raw patch. Device banks also send every
        /// patch to the hardware as it is built.
        /// </summary>
        public void FillBankData(AssetNode bank, int howmany, CSysExHelper seh)
        {
            bank.Patches.Clear();
            string name = seh.Name;
            int bankno = 1;

            if (bank is DeviceNode)
            {
                // Turns the bank's position in DeviceBankNodes into a 1-based number, so a bank at
                // index 2 becomes 3. The loop assumes the bank is one of the recorded device
                // banks.
                while (DeviceBankNodes[bankno - 1].Id != bank.Id)
                    bankno++;
            }
            for (int progno = 0; progno < howmany; progno++)
            {
                Patch patch = new Patch(progno, name, 0, 0);
                seh.BankNo = bankno;
                seh.ProgNo = progno;
                seh.SetDest(CSysExHelper.SysexDest.Flash);
                seh.SetControlDataInSysex();
                patch.RawPatch = seh.Sysex;

                bank.Patches.Add(patch);
                if (bank is DeviceNode)
                {
                    MainWindow.SetDevConBusy();
                    CInteropAccessor.Get().SendSysexToDevice(patch.RawPatch);
                }
            }
        }

        #endregion

        #region Methods to create and delete patches/banks
        /// <summary>
        /// Only Folder and Bank types are created; any other type returns null. The new node is one
        /// level deeper than its parent and becomes the parent's FirstChild, ahead of the old first
        /// child. It gets modify, delete, add and remove permissions. A bank is filled with
        /// NumProgsPerBank null patches. Its tree item is appended under the given item.
        /// </summary>
        public AssetNode CreateNewAssetNodeIn(string name, AssetType type, IconTreeViewItem it)
        {
            if (!App.OnGUIThread()) {
                Func<AssetNode> invoker = () => {
                    return CreateNewAssetNodeIn(name, type, it);
                };
                // Off the GUI thread it blocks with Invoke so the new node can be returned to the
                // caller.
                AssetNode node = (AssetNode)Application.Current.Dispatcher.Invoke(invoker);
                return (node);
            }
            AssetNode parentNode = null;

            if (it != null)
            {
                parentNode = FindAssetNodeById((uint)it.Tag);
                if (parentNode != null)
                {
                    AssetNode newNode = null;
                    switch (type)
                    {
                        case AssetType.Folder:
                            newNode = new FolderNode(name, parentNode, parentNode.Depth + 1);
                            break;
                        case AssetType.Bank:
                            newNode = new BankNode(name, parentNode, parentNode.Depth + 1);
                            break;
                        default:
                            return null;
                    }
                    newNode.Patches.Clear();

                    if (newNode is BankNode)
                    {
                        for (int i = 0; i < Glob.Get().NumProgsPerBank; i++)
                        {
                            Patch p = CNullPatch.Clone();
                            p.Index = i;
                            p.ParentId = newNode.Id;
                            newNode.Patches.Add(p);
                        }
                    }
                    newNode.Sibling = parentNode.FirstChild;
                    newNode.SetFlag(AssetNode.AssetPerm.CanModify);
                    newNode.SetFlag(AssetNode.AssetPerm.CanDelete);
                    newNode.SetFlag(AssetNode.AssetPerm.CanAdd);
                    newNode.SetFlag(AssetNode.AssetPerm.CanRemove);

                    AssetTree.Add(newNode);
                    parentNode.FirstChild = newNode;

                    IconTreeViewItem newItem = new IconTreeViewItem()
                    {
                        HeaderText = name,
                        Tag = newNode.Id,
                        Icon = Glob.Get().GetFolderIcon(newNode.GetIconType()),
                    };
                    if (newNode.CanModify)
                    {
                        newItem.TreeEditEvent += this._MainWin._TreeEditEventCallback;
                    }
                    string tooltip = newNode.Tooltip;
                    if (tooltip!=null) {
                        newItem.ToolTip = tooltip;
                        ToolTipService.SetInitialShowDelay(newItem, Glob.Get().TreeTooltipDelay);
                    }
                    it.Items.Add(newItem);
                    return (newNode);
                }
            }
            return null;
        }
        /// <summary>
        /// Creates the node under whichever tree item is currently selected, which
        /// CreateNewAssetNodeIn accepts as null.
        /// </summary>
        public AssetNode CreateNewAssetNode(string name, AssetType type)
        {
            if (!Application.Current.Dispatcher.CheckAccess()) {
                Func<AssetNode> invoker = () => {
                    return CreateNewAssetNode(name, type);
                };
                AssetNode node = (AssetNode)Application.Current.Dispatcher.Invoke(invoker);
                return (node);
            }
            IconTreeViewItem selectedItem = VisualTree.SelectedItem as IconTreeViewItem;
            return (CreateNewAssetNodeIn(name, type, selectedItem));
        }
        /// <summary>
        /// Deletes the node, its whole child list and every sibling after it. Children are deleted
        /// first, so each purge unlinks a node while its parent is still present.
        /// </summary>
        public void DeleteAssetNode(AssetNode node)
        {
            if (node != null)
            {
                DeleteAssetNode(node.FirstChild);
                for (AssetNode sib = node.Sibling; sib != null; sib = sib.Sibling)
                {
                    DeleteAssetNode(sib);
                }
                PurgeAssetNodeFromTree(node);
            }
        }
        /// <summary>
        /// Deletes the node with all its descendants but not its siblings, then refreshes the list;
        /// false only when the node is null.
        /// </summary>
        public bool DeleteSpecificAssetNode(ref AssetNode node)
        {
            if (node != null)
            {
                DeleteAssetNode(node.FirstChild);
                PurgeAssetNodeFromTree(node);
                Refresh();
                return (true);
            }
            return (false);
        }
        /// <summary>
        /// Resolves the selected tree item's Tag to a node and deletes that subtree; false if
        /// nothing is selected or the Id is not found.
        /// </summary>
        public bool DeleteSelectedAssetNode()
        {
            AssetNode node = null;
            IconTreeViewItem selectedItem = (VisualTree.SelectedItem as IconTreeViewItem);
            if (selectedItem != null)
            {
                node = FindAssetNodeById((uint)selectedItem.Tag);
            }
            return (node != null && DeleteSpecificAssetNode(ref node));
        }
        /// <summary>
        /// Clears the node's patches, then removes its tree item and finally unlinks it from the
        /// model.
        /// </summary>
        public void PurgeAssetNodeFromTree(AssetNode node)
        {
            if (node.Patches.Count > 0)
            {
                node.Patches.Clear();
            }
            DeleteTreeViewItemFromTreeView(node.Id);
            DeleteAssetNodeFromAssetTree(node.Id);
        }
        #endregion
        #region Methods to detach and re-attach AssetNodes
        /// <summary>
        /// Unlinks the node from its parent's sibling chain, clears its Parent, and removes its
        /// tree item and its AssetTree entry. Its FirstChild links stay intact, and its descendants
        /// remain in AssetTree, so ReAttachAssetNode can restore the subtree.
        /// </summary>
        public void DetachAssetNode(AssetNode node)
        {
            if (node!=null && node.Parent!=null)
            {
                if (node.Parent.FirstChild.Id==node.Id) {
                    node.Parent.FirstChild = node.Sibling;
                }
                else {
                    // li trails s by one position, so when s matches, li is its predecessor whose
                    // Sibling must skip it.
                    AssetNode li = node.Parent.FirstChild;
                    for (AssetNode s=li.Sibling; s!=null; s=s.Sibling) {
                        if (s.Id==node.Id) {
                            li.Sibling = s.Sibling;
                            break;
                        }
                        li = li.Sibling;
                    }
                }
                node.Parent = null;
                // Now we can remove the AssetNode from the AssetTree and the Visual Tree...
                DeleteTreeViewItemFromTreeView(node.Id);
                AssetTree.Remove(node);
                Refresh();
                // Sibling is cleared only after the refresh, so a reattach starts with the node
                // unlinked from any chain.
                node.Sibling = null;
            }
        }
        /// <summary>
        /// Creates the tree item for the node and places it under the parent's item. It becomes the
        /// sole child if the parent has none, goes in front of the SiblingId item when one is
        /// given, and is appended when SiblingId is 0. Children are rebuilt recursively in sibling
        /// order, and each level triggers a Refresh.
        /// </summary>
        private void ReAttachVisualNode(AssetNode node, uint ParentId, uint SiblingId)
        {
            // Create a new visual tree node
            IconTreeViewItem parent = FindTreeViewItemByTag(ParentId);
            IconTreeViewItem itm           = new IconTreeViewItem( );
            itm.Tag                        = node.Id;
            itm.HeaderText                 = node.Name;
            itm.Icon                       = Glob.Get().GetFolderIcon(node.GetIconType());
            if (node.CanModify) {
                itm.TreeEditEvent += this._MainWin._TreeEditEventCallback;
            }
            string tooltip = node.Tooltip;
            if (tooltip != null) {
                itm.ToolTip = tooltip;
                ToolTipService.SetInitialShowDelay(itm, Glob.Get().TreeTooltipDelay);
            }

            if (parent.Items.Count == 0) {
                parent.Items.Add(itm);
            } else if (SiblingId != 0) {
                int index = 0;
                foreach (var o in parent.Items) {
                    IconTreeViewItem c = o as IconTreeViewItem;
                    if ((uint)c.Tag == SiblingId) {
                        parent.Items.Insert(index, itm);
                        break;
                    }
                    index++;
                }
            }
            else {
                parent.Items.Insert(parent.Items.Count, itm);
            }
            for (AssetNode anode = node.FirstChild; anode != null; anode = anode.Sibling)
            {
                ReAttachVisualNode(anode, node.Id, 0);
            }
            Refresh();
        }

        /// <summary>
        /// SiblingId names the node that should follow the reattached one; 0 appends it at the end.
        /// With children A→B→C and SiblingId of B, the walk stops at A, and the chain becomes
        /// A→node→B→C. The node is added to AssetTree, and its visual item is rebuilt. Off the GUI
        /// thread the call blocks with Invoke.
        /// </summary>
        public void ReAttachAssetNode(AssetNode node, uint ParentId, uint SiblingId)
        {
            if (!App.OnGUIThread()) {
                Action action = new Action(() =>
                {
                    ReAttachAssetNode(node, ParentId, SiblingId);
                });
                Application.Current.Dispatcher.Invoke(action);
                return;
            }
            AssetNode parent = FindAssetNodeById(ParentId);
            if (node != null && parent != null)
            {
                if (parent.FirstChild==null) {
                    parent.FirstChild = node;   // no siblings
                }
                else if (parent.FirstChild.Id==SiblingId) {
                    node.Sibling = parent.FirstChild;
                    parent.FirstChild = node;
                }
                else {
                    AssetNode li = parent.FirstChild;
                    if (SiblingId == 0) {
                        while (li.Sibling != null) {
                            li = li.Sibling;
                        }
                        li.Sibling = node;
                    } else {

                        // Assumes SiblingId is somewhere in this parent's chain after the first
                        // child.
                        while (li.Sibling.Id != SiblingId)
                        {
                            li = li.Sibling;
                        }
                        node.Sibling = li.Sibling;
                        li.Sibling = node;
                    }
                }
                node.Parent = parent;
                AssetTree.Add(node);
                ReAttachVisualNode(node, ParentId, SiblingId);
            }
        }
        #endregion
    }
}
