/*
 * Keeps the library's asset nodes in a flat list, _AssetTree, whose nodes are also linked into a
 * tree through Parent, FirstChild and Sibling, and mirrors that tree in a WPF TreeView of
 * IconTreeViewItem whose Tag holds the node Id. Selecting a tree node rebuilds the Assets list
 * shown in the ListView, either from a bank's own patches or from a folder plus its enabled
 * descendants, and Refresh repeats this for the current tree selection after most edits. The
 * Can... checks combine node permission flags with the focused view to decide cut, copy, paste,
 * delete and modify. Creating, deleting, detaching and reattaching nodes update the links, the
 * flat list and the visual items together, and many entry points re-run themselves on the WPF
 * dispatcher when called from another thread. Device banks are gathered in tree order into
 * DeviceBankNodes, and a bank's position there gives the bank number used for sysex, checksums and
 * hardware sync.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

namespace WinLibrarian
{
	// Set up a collection (tree) of asset nodes (bank, folder, etc)

	public class AssetCollection
	{
		List<AssetNode> _AssetTree;
		/// <summary>
		/// Patches currently shown in the list view; TreeSelectionChanged clears and refills it.
		/// </summary>
		AssetList _Assets;
		AssetNode _CurrentAssetNode;
		TreeView _VisualTree;
		ListView _VisualList;
		string _ContextType;
		string _ContextVal;
		AssetNode _GrabDepot;
		Window1 _MainWin;
		Patch _current_active_patch;
		/// <summary>
		/// Bank and program last selected on the device; PatchIsCurrentFlashSelection compares them
		/// with a patch's parent bank number and Index to decide whether an edit must also reach
		/// device RAM.
		/// </summary>
		int _current_dev_bank;
		int _current_dev_prog;

		public Patch _CurrentActivePatch { get { return _current_active_patch; } set { _current_active_patch = value; } }
		public AssetNode CurrentAssetNode { get { return _CurrentAssetNode; } set { _CurrentAssetNode = value; } }
		public AssetList Assets { get { return _Assets; } set { _Assets = value; } }
		public List<AssetNode> AssetTree { get { return _AssetTree; } set { _AssetTree = value; } }
		public TreeView VisualTree { get { return _VisualTree; } set { _VisualTree = value; } }
		public ListView VisualList { get { return _VisualList; } set { _VisualList = value; } }
		public string ContextType { get { return _ContextType; } set { _ContextType = value; } }
		public string ContextVal { get { return _ContextVal; } set { _ContextVal = value; } }
		public int _CurrentDevProg { get { return _current_dev_prog; } set { _current_dev_prog = value; } }
		public int _CurrentDevBank { get { return _current_dev_bank; } set { _current_dev_bank = value; } }
		public List<DeviceNode> DeviceBankNodes { get { return _DeviceBankNodes; } }
		public Window1 MainWindow { get { return _MainWin; } set { _MainWin = value; } }
		/// <summary>
		/// Parent of the first collected device bank; null until PopulateTreeView has found at
		/// least one device bank.
		/// </summary>
		public AssetNode DeviceRoot { get { if (_DeviceBankNodes.Count > 0) return _DeviceBankNodes[0].Parent; else return null; } }
		/// <summary>
		/// Returns the zero-based position of node in DeviceBankNodes, matched with Equals, or -1
		/// when it is not a device bank there.
		/// </summary>
		public int GetDeviceNodeBankNo(DeviceNode node) {
			int retval = 0;
			foreach (DeviceNode n in DeviceBankNodes) {
				if (n.Equals(node)) return retval;
				retval++;
			}
			return -1;
		}
		/// <summary>
		/// One patch whose parent node forbids removing contents makes the whole selection
		/// undeletable.
		/// </summary>
		bool TestPatchSelectionDeletable(IList<object> items) {
			foreach (object item in items) {
				Patch p = item as Patch;
				AssetNode n = FindAssetNodeById(p.ParentId);
				if (n.CanRemoveContents == false) return false;
			}
			return true;
		}
		/// <summary>
		/// True when every patch's ParentId equals the node's Id, so an empty list also yields
		/// true.
		/// </summary>
		public bool NodeIsCommonParent(AssetNode node, List<Patch> plist) {
			foreach (Patch p in plist) {
				if (p.ParentId != node.Id) {
					return false;
				}
			}
			return true;
		}
		public bool SelectionContainsDevicePatch() {
			bool retval = false;
			List<Patch> l = GetSelectedPatchList();
			foreach (Patch p in l) {
				AssetNode n = FindAssetNodeById(p.ParentId);
				if (n is DeviceNode) return true;
			}
			return retval;
		}
		/// <summary>
		/// A patch inside any bank, or inside a node lacking remove or modify rights, blocks
		/// dragging the whole list; patches in a folder with both rights pass.
		/// </summary>
		public bool CanMoveDragSelection(List<Patch> plist) {
			foreach(Patch p in plist) {
				AssetNode n = FindAssetNodeById(p.ParentId);
				if (n.Type == AssetType.Bank || n.CanRemoveContents == false || n.CanModifyContents == false) {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// An empty selection yields false; otherwise the first selected patch whose parent forbids
		/// modifying contents ends the check with false.
		/// </summary>
		public bool CanModifySelectedPatches() {
			bool retval = true;
			if (_VisualList.SelectedItems.Count <= 0) retval = false;
			else {
				foreach (object item in _VisualList.SelectedItems) {
					Patch p = item as Patch;
					AssetNode n = FindAssetNodeById(p.ParentId);
					if (n.CanModifyContents == false) {
						retval = false;
						break;
					}
				}
			}
			return retval;
		}
		public bool CanModifySelectedNode() {
			AssetNode node = CurrentAssetNode;
			return node.Locked == false && node.CanDelete && node.CanModify;
		}
		/// <summary>
		/// Chosen by the focused view; with neither the list nor the tree focused the answer stays
		/// true.
		/// </summary>
		public bool CanModifySelection() {
			bool retval = true;
			if (MainWindow.ListViewHasFocus()) retval = CanModifySelectedPatches();
			else if (MainWindow.TreeViewHasFocus()) retval = CanModifySelectedNode();
			return retval;
		}
		public bool CanCutSelectedPatches() {
			return (_VisualList.SelectedItems.Count > 0 && TestPatchSelectionDeletable(_VisualList.SelectedItems.Cast<object>().ToList())) ? true : false;
		}
		public bool CanCutSelectedNode() {
			return CurrentAssetNode.CanDelete;
		}
		/// <summary>
		/// With neither view focused cutting is refused.
		/// </summary>
		public bool CanCutSelection() {
			bool retval = false;
			if (MainWindow.ListViewHasFocus()) retval = CanCutSelectedPatches();
			else if (MainWindow.TreeViewHasFocus()) retval = CanCutSelectedNode();
			return retval;
		}
		public bool CanCopySelectedPatches() {
			return _VisualList.SelectedItems.Count > 0 ? true : false;
		}
		public bool CanCopySelectedNode() {
			return (_CurrentAssetNode.IsTerminal && !_CurrentAssetNode.NoCopy) ? true : false;
		}
		public bool CanCopySelection() {
			bool retval = false;
			if (MainWindow.ListViewHasFocus()) retval = CanCopySelectedPatches();
			else if (MainWindow.TreeViewHasFocus()) retval = CanCopySelectedNode();
			return retval;
		}
		/// <summary>
		/// A copied asset node may be pasted where the current node accepts contents or subfolders;
		/// copied patches only where it accepts contents.
		/// </summary>
		public bool CanPasteSelection() {
			bool retval = false;
			AssetNode node = CurrentAssetNode;
			if (PasteBuffer.IsEmpty == false) {
				if (PasteBuffer.Type == CPasteBuffer.PasteType.AssetNode) {
					if (node.CanAddContents || node.CanAddSubfolder) retval = true;
				}
				else if (PasteBuffer.Type == CPasteBuffer.PasteType.Patch) {
					if (node.CanAddContents) retval = true;
				}
			}
			return retval;
		}
		/// <summary>
		/// Deleting follows exactly the same rules as cutting, for the selection, the node and the
		/// patches.
		/// </summary>
		public bool CanDeleteSelection() {
			return CanCutSelection();
		}
		public bool CanDeleteSelectedNode() {
			return CanCutSelectedNode();
		}
		public bool CanDeleteSelectedPatches() {
			return CanCutSelectedPatches();
		}
		public bool xCanDeleteSelection(List<Patch> plist) {
			return TestPatchSelectionDeletable(plist.Cast<object>().ToList());
		}
		/// <summary>
		/// Found lazily as the first node flagged IsGrabDepot and cached; when no node is flagged
		/// the result is null and the tree is scanned again on each read.
		/// </summary>
		public AssetNode DefaultGrabFolder { get {
				if (_GrabDepot == null) {
					foreach (AssetNode n in AssetTree) {
						if (n.IsGrabDepot) { _GrabDepot = n; break; }
					}
				}
				return _GrabDepot;
			} }
		/// <summary>
		/// Rebuilds the list for the selected tree item on the calling thread; the item's Tag is
		/// cast to uint, so a tree item must be selected.
		/// </summary>
		public void CallRefresh() {
			IconTreeViewItem item = VisualTree.SelectedItem as IconTreeViewItem;
			TreeSelectionChanged((uint)item.Tag);
		}
		/// <summary>
		/// Same rebuild as CallRefresh, but from another thread it is queued with BeginInvoke and
		/// returns before the list changes.
		/// </summary>
		public void Refresh() {
			if (!Application.Current.Dispatcher.CheckAccess())
				Application.Current.Dispatcher.BeginInvoke(new Action(() => {
					IconTreeViewItem item = VisualTree.SelectedItem as IconTreeViewItem;
					TreeSelectionChanged((uint)item.Tag);
				}));
			else {
				IconTreeViewItem item = VisualTree.SelectedItem as IconTreeViewItem;
					TreeSelectionChanged((uint)item.Tag);
			}
		}
		/// <summary>
		/// From another thread the call is queued and returns at once. On the GUI thread it first
		/// shows the patch's parent node, which refills the list so the patch is among its items,
		/// then selects and scrolls to the item with the same Uid.
		/// </summary>
		public void SetSelectedPatch(Patch p) {
			if (!App.OnGUIThread()) {
				Action action = delegate {
					SetSelectedPatch(p);
				};
				Application.Current.Dispatcher.BeginInvoke(action);
                return;
            }
			TreeSelectionChanged(p.ParentId);
			_VisualList.SelectedItems.Clear();
			int index = 0;
			foreach (object obj in _VisualList.Items)
			{
				if ((obj as Patch).Uid == p.Uid)
				{
					_VisualList.SelectedIndex = index;
					_VisualList.ScrollIntoView(obj);
					break;
				}
				index++;
			}
		}
		public static List<uint> PlistToUidList(List<Patch> plist) {
			List<uint> retval = new List<uint>();
			foreach (Patch p in plist) {
				retval.Add(p.Uid);
			}
			return retval;
		}
		/// <summary>
		/// Selects, in the currently displayed list, the first item for each Uid; Uids not shown
		/// are skipped. Off the GUI thread the call is queued at normal priority.
		/// </summary>
		public void SetVisualSelectionFromPatchIdList(List<uint> UidList) {
				if (!Application.Current.Dispatcher.CheckAccess())
					Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action<List<uint>>(SetVisualSelectionFromPatchIdList), UidList);
				else {
					_VisualList.SelectedItems.Clear();
					foreach (uint u in UidList) {
						int index = 0;
						foreach (object obj in _VisualList.Items)
						{
							if ((obj as Patch).Uid == u)
							{
								_VisualList.SelectedItems.Add(obj);
								break;
							}
							index++;
						}
					}
				}
		}
		List<Patch> _PatchPasteBuffer = new List<Patch>(); // used to store patches in move/copy
		List<DeviceNode> _DeviceBankNodes = new List<DeviceNode>();

		public CPasteBuffer PasteBuffer = new CPasteBuffer();

		public AssetCollection()
		{
		}

		/// <summary>
		/// Casts each selected item to Patch in selection order.
		/// </summary>
		public List<Patch> GetSelectedPatchList() {
			List<Patch> retval = new List<Patch>();
			foreach (object o in VisualList.SelectedItems) {
				retval.Add(o as Patch);
			}
			return retval;
		}
		/// <summary>
		/// Off the GUI thread this blocks until the dispatcher returns the list's SelectedItem;
		/// null when nothing is selected.
		/// </summary>
		public Patch GetSelectedPatch() {
			Patch retval = null;
			if (!App.OnGUIThread()) {
				Func<Patch> action = delegate {
					return GetSelectedPatch();
				};
				retval = Application.Current.Dispatcher.Invoke(action);
			}
			else retval = _VisualList.SelectedItem as Patch;

			return retval;
		}
		public int GetFirstSelectedIndex() {
			return _VisualList.SelectedIndex;
		}
		/// <summary>
		/// True only when hardware is connected, the patch's parent is a DeviceNode whose bank
		/// number equals _CurrentDevBank, and the patch Index equals _CurrentDevProg.
		/// </summary>
		bool PatchIsCurrentFlashSelection(Patch p) {
			if (CInteropAccessor.Get().IsConnectedToHardware()) {
				AssetNode n = FindAssetNodeById(p.ParentId);
				if (n is DeviceNode && n.GetBankno() == _CurrentDevBank && p.Index == _CurrentDevProg) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Each patch is added to the node named by its ParentId; a patch landing on the program
		/// the device is on is also sent to device RAM. The list is refreshed once after all
		/// patches.
		/// </summary>
		public void AddMiscPatches(ref List<Patch> plist) {
			foreach (Patch p in plist) {
				FindAssetNodeById(p.ParentId).AddPatch(p);
				if (PatchIsCurrentFlashSelection(p)) {
					Patch.SendToRam(p);
				}
			}
			Refresh();
		}
		/// <summary>
		/// Each patch is removed by Uid from its parent node; if it held the device's current
		/// program, a clone of the null patch is sent to RAM in its place.
		/// </summary>
		public void RemoveMiscPatches(ref List<Patch> plist) {
			foreach (Patch p in plist) {
				FindAssetNodeById(p.ParentId).RemovePatchByUid(p.Uid);
				if (PatchIsCurrentFlashSelection(p)) {
					Patch.SendToRam(CNullPatch.Clone());
				}
			}
			Refresh();
		}
		/// <summary>
		/// Device banks need the flash-write check to pass first, and a refusal leaves the bank
		/// untouched; then every index from 0 to NumProgsPerBank - 1 is removed through
		/// RemovePatchByIndex.
		/// </summary>
		public void ResetBank(AssetNode bank) {
			if (bank is DeviceNode) {  // suppress if bank being reset is a device bank
				if (!COpCheck.CheckFlashWriteOperation("Reset Bank", true)) return;
			}
			for (int i = 0; i < Glob.Get().NumProgsPerBank; i++) {
				bank.RemovePatchByIndex(i);
			}
			Refresh();
		}
		/// <summary>
		/// A null node means the current node. The loop returns right after Remove, since changing
		/// a List during foreach would throw on the next step; the displayed list loses the patch
		/// only when the node is the one shown.
		/// </summary>
		public void RemovePatchFromAssetNode(AssetNode node, uint uid) {
			if (node == null) node = CurrentAssetNode;
			foreach (Patch p in node.Patches) {
				if (p.Uid == uid) {
					node.Patches.Remove(p);
					if (node == CurrentAssetNode)
						Assets.Remove(p);
					return;
				}
			}
		}
		/// <summary>
		/// An unknown tag is ignored; the patch goes straight into Patches without AddPatch.
		/// </summary>
		public void AddPatchToAssetTree(Patch patch, uint tag) {
			AssetNode node = FindAssetNodeById(tag);
			if (node != null)
				node.Patches.Add(patch);
		}
		/// <summary>
		/// Only the displayed list changes: a new Patch built from src's Index, Name, GenIx, CatIx
		/// and StringPatch is inserted. A negative index does nothing and an index at or past Count
		/// appends, so index 9 with 5 items adds at position 5.
		/// </summary>
		public void InsertAssetInAssetList(int index, Patch src) {
			if (index < 0) return;
			Patch newPatch = new Patch(src.Index, src.Name, src.GenIx, src.CatIx);
			newPatch.StringPatch = src.StringPatch;
			if (index >= Assets.Count)
				Assets.Add(newPatch);
			else
				Assets.Insert(index, newPatch);
		}
		/// <summary>
		/// A null node means the current node; the displayed list gains the patch only when the
		/// target is the node being shown.
		/// </summary>
		public void AddAssetToAssetList(AssetNode node, Patch src) {
			if (node == null) CurrentAssetNode.AddPatch(src);
			else
				node.AddPatch(src);
			if(node == null || node == CurrentAssetNode) 
				Assets.Add(src);
		}
		/// <summary>
		/// Keeps only the first NumProgsPerBank patches; with 128 allowed and 130 stored,
		/// RemoveRange(128, 2) drops the last two, and shorter banks stay as they are.
		/// </summary>
		public void TruncateToMaxBankSize(AssetNode bank) {
			int maxprogs = Glob.Get().NumProgsPerBank;
			int progs = bank.Patches.Count;
			if (progs > maxprogs) {
				bank.Patches.RemoveRange(maxprogs, progs - maxprogs);
			}
		}
		/// <summary>
		/// Only Bank nodes are padded. Null patch clones are appended until NumProgsPerBank, each
		/// with Index equal to its position and a sysex bank number of DeviceBankNodes.Count at
		/// call time; in PopulateTreeView a device bank is collected before padding, so the third
		/// device bank stamps 3.
		/// </summary>
		public void PadBankWithNullPatches(AssetNode bank) {
				if (bank.Type == AssetType.Bank) {
					while (bank.Patches.Count < Glob.Get().NumProgsPerBank) {
						Patch p = CNullPatch.Clone();
						p.Index = bank.Patches.Count;
						p.SetActualBanknoAndPrognoInSysex(DeviceBankNodes.Count, p.Index);
						bank.Patches.Add(p);
					}
				}
		}
		/// <summary>
		/// Does nothing for an empty tree or missing TreeView. The first pass collects device banks
		/// in tree order, pads and trims every bank and finds the deepest level; the second builds
		/// one tree item per node.
		/// </summary>
		public void PopulateTreeView() {
			if (AssetTree.Count == 0 || VisualTree == null) return;
			VisualTree.Items.Clear();
			ToolTipService.SetInitialShowDelay(VisualTree, 5000);
			int maxdepth = 0;

			foreach (AssetNode node in AssetTree) {
				if (node.Type == AssetType.Bank) {
					if (node is DeviceNode) {
						DeviceBankNodes.Add((DeviceNode)node);
					}
					PadBankWithNullPatches(node);
					TruncateToMaxBankSize(node);
				}
				if (node.Depth > maxdepth) maxdepth = node.Depth;
			}
			// items[d] holds the latest item built at depth d, and a node at depth d > 0 goes
			// under items[d - 1]; with depths 0,1,2,2,1 both depth-2 nodes join the first depth-1
			// item and the last depth-1 node joins the root. This needs AssetTree to list each
			// node after its parent and before any later node at the parent's depth.
			IconTreeViewItem[] items = new IconTreeViewItem[maxdepth + 1]; // for most recent higher level nodes
			// above can be implemented by walking entire tree in order rather than depth order, but this should be OK
			int index = 0;
			while (index < AssetTree.Count) {
				AssetNode node = AssetTree.ElementAt(index++);
				IconTreeViewItem item = new IconTreeViewItem();
				item.HeaderText = node.Name;
				item.Tag = node.Id;
				string tip = node.Tooltip;
				if (tip != null) {
					item.ToolTip = tip;
					ToolTipService.SetInitialShowDelay(item, Glob.Get().TreeTooltipDelay);
				}
				if(node.CanModify) item.TreeEditEvent += _MainWin._TreeEditEventCallback;
				// Top two levels get larger text and no icon; synth nodes are collapsed and
				// disabled, which also stops ShowAllPatches from descending into them, device
				// nodes keep the default expansion and the rest open.
				if (node.Depth < 2) {
					item.FontSize = 14.0;
					item.Icon = null;
					if(node is SynthNode) {
						item.IsExpanded = false;
						item.IsEnabled = false;
					} else if(!(node is DeviceNode))
						item.IsExpanded = true;
				}
				else {
					item.Icon = Glob.Get().GetFolderIcon(node.GetIconType());
					item.FontSize = 12.0;
				}
				int depth = node.Depth;
				if (depth == 0)
					VisualTree.Items.Add(item);
				else
					items[depth - 1].Items.Add(item);
				items[depth] = item;
			}
		}
		/// <summary>
		/// Unlinks the node from its parent's child chain: as first child the parent's FirstChild
		/// moves to its sibling, otherwise the preceding sibling skips over it. Then the node
		/// leaves the flat list; a parent must exist.
		/// </summary>
		public void DeleteAssetNodeFromAssetTree(uint id) {
			int index = FindAssetNodeIndexById(id);
			AssetNode thisnode = _AssetTree[index];
			AssetNode parentnode = thisnode.Parent;

			if (parentnode.FirstChild.Id == id) {
				parentnode.FirstChild = thisnode.Sibling;
			}
			else {
				int fixupindex = FindAssetNodeIndexWithSiblingId(id);
				_AssetTree[fixupindex].Sibling = thisnode.Sibling;
			}
			_AssetTree.RemoveAt(index);
		}
		/// <summary>
		/// Runs on the GUI thread, blocking the caller. Only items whose parent is an
		/// IconTreeViewItem are removed; the child's position is found with Equals.
		/// </summary>
		public void DeleteTreeViewItemFromTreeView(uint tag) {
			if (!App.OnGUIThread()) {
				Action action = delegate {
					DeleteTreeViewItemFromTreeView(tag);
				};
				Application.Current.Dispatcher.Invoke(action);
				return;
			}
			IconTreeViewItem item = FindTreeViewItemByTag(tag);
			if (item != null) {
				IconTreeViewItem parentItem = item.Parent as IconTreeViewItem;
				if(parentItem != null) {
					ItemCollection childs = parentItem.Items;
					int index = 0;
					foreach (object o in childs) {
						if ((o as IconTreeViewItem).Equals(item))
							break;
						else index++;
					}
					childs.RemoveAt(index);
				}
			}
		}
		/// <summary>
		/// Off the GUI thread this blocks on the dispatcher; the search covers the whole TreeView
		/// depth first and returns null when no Tag matches.
		/// </summary>
		public IconTreeViewItem FindTreeViewItemByTag(uint AssetId) {
			IconTreeViewItem retval;
			if (!App.OnGUIThread()) {
				Func<IconTreeViewItem> action = delegate {
					return FindTreeViewItemByTag(AssetId);
				};
				retval = Application.Current.Dispatcher.Invoke(action);
				return retval;
			}
			retval = FindTreeViewItem(VisualTree.Items, AssetId);
			return retval;
		}
		/// <summary>
		/// Every item is expected to be an IconTreeViewItem with a uint Tag, since the Tag is cast
		/// directly.
		/// </summary>
		IconTreeViewItem FindTreeViewItem(ItemCollection col, uint AssetId) {
			foreach (object o in col) {
				IconTreeViewItem item = o as IconTreeViewItem;
				if ((uint)item.Tag == AssetId)
					return item;
				else if (item.HasItems) {
					IconTreeViewItem retval = FindTreeViewItem(item.Items, AssetId);
					if (retval != null) return retval;
				}
			}
			return null;
		}
		/// <summary>
		/// Collects names from the node up to the root, then joins all but the root's from the top
		/// down with "/"; for Root &gt; Synth &gt; Bank A the list is [Bank A, Synth, Root] and the
		/// result is "Synth/Bank A", while the root alone gives an empty string.
		/// </summary>
		private string PathToNode(AssetNode node) {
			List<string> path = new List<string>();
			path.Clear();
			while (node != null) {
				path.Add(node.Name);
				node = node.Parent;
			}
			string retval = "";
			for (int i = path.Count - 2; i >= 0; i--) {
				if (i > 0) retval += path[i] + "/";
				else retval += path[i];
			}
			return retval;
		}
		/// <summary>
		/// A node without a tree item counts as enabled.
		/// </summary>
		bool VisualNodeIsEnabled(uint id) {
			bool retval = true;
			IconTreeViewItem item = FindTreeViewItemByTag(id);
			if (item != null &&  !item.IsEnabled) retval = false;
			return retval;
		}
		/// <summary>
		/// Walks the node and every later sibling; each adds its own patches labelled with its path
		/// and, when its tree item is enabled, recurses into its children with the longer path, so
		/// a disabled node shows only its own patches.
		/// </summary>
		void ShowAllPatches(string PathToHere, AssetNode node) {
			while (node != null) {
				string path = (PathToHere.Length > 0 ? PathToHere + "/" + node.Name : node.Name);
				if (node.Patches.Count > 0)
					AddPatchListToDisplay(path, node.Patches);
				if (VisualNodeIsEnabled(node.Id)) ShowAllPatches(path, node.FirstChild);
				node = node.Sibling;
			}
		}
		void AddPatchListToDisplay(string path, List<Patch> patches) {
			if (patches != null) {
				foreach (Patch patch in patches) {
					patch.Location = path;
					Assets.Add(patch);
				}
			}
		}
		/// <summary>
		/// Width of the gen column saved when the location column is hidden, restored when it
		/// returns.
		/// </summary>
		double _lastGenWidth;
		/// <summary>
		/// For a terminal node the location column is hidden and the gen column is bound to
		/// helperField2's width; for other nodes the location column is bound to helperField again
		/// and the gen width restored. The width tests make each switch happen once; the index
		/// column is 40 wide only for banks.
		/// </summary>
		void MaybeHideColumns(AssetNode node) {
			if (node.IsTerminal && _MainWin.locationColumn.Width > 0.00) {
				_lastGenWidth = _MainWin.genColumn.ActualWidth;
				Binding b = new Binding() { Source = _MainWin.helperField2, Path = new PropertyPath("ActualWidth") };
				_MainWin.genColumn.SetBinding(GridViewColumn.WidthProperty, b);
				_MainWin.locationColumn.Width = 0.00;
			}
			else if (!node.IsTerminal && _MainWin.locationColumn.Width == 0) {
				Binding b = new Binding() { Source = _MainWin.helperField, Path = new PropertyPath("ActualWidth") };
				_MainWin.locationColumn.SetBinding(GridViewColumn.WidthProperty, b);
				_MainWin.genColumn.Width = _lastGenWidth;
			}
			if (node.Type == AssetType.Bank)
				_MainWin.indexColumn.Width = 40;
			else
				_MainWin.indexColumn.Width = 0;
		}
		/// <summary>
		/// A null node leaves the list and current node as they are but still updates the folder
		/// buttons. A bank shows only its own patches in stored order with sorting and filtering
		/// off; other nodes show their own and every enabled descendant's patches with both on.
		/// </summary>
		public void TreeSelectionChanged(AssetNode newnode) {
			if (newnode != null) {
				if (CurrentAssetNode != newnode)
					MaybeHideColumns(newnode);
				CurrentAssetNode = newnode;
				Assets.Clear();
				string pathtonode = PathToNode(newnode);
				List<Patch> patches = newnode.Patches;
				if (newnode.Type == AssetType.Bank) {
					AddPatchListToDisplay(pathtonode, patches);
					MainWindow.EnableListSorting(false);
					MainWindow.EnableListFilter(false);
				}
				else {
					if (patches.Count > 0)
						AddPatchListToDisplay(pathtonode, patches);
					ShowAllPatches(pathtonode, newnode.FirstChild);
					MainWindow.EnableListSorting(true);
					MainWindow.EnableListFilter(true);
				}
				// focus on appropriate row
				IconTreeViewItem item = FindTreeViewItemByTag(newnode.Id);
				item.IsSelected = true;

				// open ancestors if needed
				if (!item.IsVisible) {
					item.IsExpanded = true;
					IconTreeViewItem parentitem = item.Parent as IconTreeViewItem;
					while (parentitem != null) {
						parentitem.IsExpanded = true;
						parentitem = parentitem.Parent as IconTreeViewItem;
					}
				}
			}
			SetFolderButtonStates(CurrentAssetNode);
		}
		/// <summary>
		/// Looks the node up by Id and ignores unknown ones; from another thread the call is queued
		/// and returns before the list is rebuilt.
		/// </summary>
		public void TreeSelectionChanged(uint tag) {
			if (!App.OnGUIThread()) {
				Action action = delegate {
					TreeSelectionChanged(tag);
				};
				Application.Current.Dispatcher.BeginInvoke(action);
				return;
			}
			AssetNode newnode = FindAssetNodeById(tag);
			if (newnode != null) {
				TreeSelectionChanged(newnode);
			}
		}
		/// <summary>
		/// Selects the first top-level tree item, if any.
		/// </summary>
		public void FirstSelection() {
			if (MainWindow.LibraryTreeView.Items.Count > 0) {
				IconTreeViewItem t = (IconTreeViewItem)MainWindow.LibraryTreeView.Items[0];
				TreeSelectionChanged((uint)t.Tag);
			}
		}
		/// <summary>
		/// A negative bank is treated as 0; prog indexes the bank's patches unchecked.
		/// </summary>
		public Patch FindDevicePatch(int bank, int prog) {
			if (bank < 0) bank = 0;
			return _DeviceBankNodes[bank].Patches[prog];
		}
		/// <summary>
		/// Clears the flag on the previous active patch, so through this method at most one patch
		/// is flagged; null just clears it.
		/// </summary>
		public void SetAsActivePatch(Patch p) {
				if (_CurrentActivePatch != null) _CurrentActivePatch.IsActivePatch = false;
				_CurrentActivePatch = p;
				if(p != null) p.IsActivePatch = true;
		}
		/// <summary>
		/// The root, having no parent, gets both buttons disabled; adding needs CanAddSubfolder,
		/// deleting needs a parent that allows removing contents and a modifiable node.
		/// </summary>
		void SetFolderButtonStates(AssetNode node) {
			bool enableadd = false;
			bool enabledelete = false;
			if (node.Parent != null) {
				if (node.CanAddSubfolder) enableadd = true;
				if (node.Parent.CanRemoveContents && node.CanModify) enabledelete = true;
			}
			MainWindow.EnableFolderAddButton(enableadd);
			MainWindow.EnableFolderDeleteButton(enabledelete);

		}
		/// <summary>
		/// Position in the flat list, or -1 when no node has the Id.
		/// </summary>
		public int FindAssetNodeIndexById(uint id) {
			int index = 0;
			foreach (AssetNode node in _AssetTree) {
				if (node.Id == id) return index;
				index++;
			}
			return -1;
		}
		/// <summary>
		/// Finds the node whose Sibling has the Id, i.e. its predecessor in a child chain; -1 for
		/// none.
		/// </summary>
		public int FindAssetNodeIndexWithSiblingId(uint id) {
			int index = 0;
			foreach (AssetNode node in _AssetTree) {
				if (node.Sibling != null && node.Sibling.Id == id) return index;
				index++;
			}
			return -1;
		}
		/// <summary>
		/// Off the GUI thread this blocks on the dispatcher; returns null when no node has the Id.
		/// </summary>
		public AssetNode FindAssetNodeById(uint id) {
			AssetNode retval = null;
			if (!Application.Current.Dispatcher.CheckAccess()) {
				Func<AssetNode> action = delegate {
					return FindAssetNodeById(id);
				};
				retval = Application.Current.Dispatcher.Invoke(action);
			}
			else {
				foreach (AssetNode node in _AssetTree) {
					if (node.Id == id) {
						retval = node;
						break;
					}
				}
			}
			return retval;
		}
		/// <summary>
		/// BankNo is one-based, so 1 selects DeviceBankNodes[0]; a Patch rebuilt from the sysex is
		/// handed to that bank's SyncPatch at ProgNo.
		/// </summary>
		public void SyncAssetInDeviceBank(ref CSysExHelper seh) {
			DeviceNode node = DeviceBankNodes[seh.BankNo - 1];
			byte[] sysex = seh.Sysex;
			Patch p = Patch.CreateFromSysex(ref sysex);
			node.SyncPatch(seh.ProgNo, p);
		}
		/// <summary>
		/// Bank is zero-based here. A prog past the bank's patches gives 0 even in block mode;
		/// block mode sums every patch's checksum in unchecked uint arithmetic, so with 128 patches
		/// and prog 5 all 128 are added.
		/// </summary>
		public uint CalcChecksum(int bank, int prog, bool block, CInteropDevice dev) {
			uint checksum = 0;
			AssetNode node = DeviceBankNodes[bank];
			if (node != null) {
				if (node.Patches == null || prog >= node.Patches.Count)
					checksum = 0;
				else if (block) {
					foreach (Patch p in node.Patches)
						checksum += p.Checksum;
				}
				else
					checksum = node.Patches[prog].Checksum;
			}
			return checksum;
		}
		/// <summary>
		/// Replaces the bank's contents with howmany patches indexed 0 upward and named seh.Name,
		/// each carrying sysex stamped with bank, program and flash destination. A device bank's
		/// number is its one-based position in DeviceBankNodes, found by walking that list; other
		/// banks use 1.
		/// </summary>
		public void FillBankData(AssetNode bank, int howmany, CSysExHelper seh) {
			bank.Patches.Clear();
			string basename = seh.Name;
			int devicebank = 1;
			if(bank is DeviceNode) {
				while (DeviceBankNodes[devicebank - 1].Id != bank.Id)
					devicebank++;
			} 
			for (int i = 0; i < howmany; i++) {
				Patch p = new Patch(i, basename, 0, 0);
				seh.BankNo = devicebank;
				seh.ProgNo = i;
				seh.SetDest(CSysExHelper.SysexDest.Flash);
				seh.SetControlDataInSysex();
				p.RawPatch = seh.Sysex;
				bank.Patches.Add(p);
				// Device bank patches are also sent to the device one by one, marking the
				// connection busy each time.
				if (bank is DeviceNode) {
					MainWindow.SetDevConBusy();
					CInteropAccessor.Get().SendSysexToDevice(p.RawPatch);
				}
			}
			// NO reset of assets (not useful)in a blank bank
		}
		/// <summary>
		/// Off the GUI thread this runs there and blocks. Returns null when it is null, its Tag
		/// names no node, or type is neither Folder nor Bank. The new node becomes the parent's
		/// FirstChild ahead of the old one, receives four permission flags, joins AssetTree and
		/// gets a tree item under it; banks start with NumProgsPerBank indexed null patches owned
		/// by the node.
		/// </summary>
		public AssetNode CreateNewAssetNodeIn(string name, AssetType type, IconTreeViewItem it) {
			AssetNode newnode = null;
			if (!App.OnGUIThread()) {
				Func<AssetNode> action = delegate {
					return CreateNewAssetNodeIn(name, type, it);
				};
				return Application.Current.Dispatcher.Invoke(action);
			}
			
			AssetNode node = null;
			if (it != null) {
				node = FindAssetNodeById((uint)it.Tag);
				if (node != null) {
					AssetNode newassetnode = null;
					switch (type) {
						case AssetType.Folder: newassetnode = new FolderNode(name, node, node.Depth + 1);
							break;
						case AssetType.Bank: newassetnode = new BankNode(name, node, node.Depth + 1);
							break;
						default: return null;
					}
					newassetnode.Patches.Clear();
					if (newassetnode is BankNode) {
						for (int i = 0; i < Glob.Get().NumProgsPerBank; i++) {
							Patch p = CNullPatch.Clone();
							p.Index = i;
							p.ParentId = newassetnode.Id;
							newassetnode.Patches.Add(p);
						}
					}
					newassetnode.Sibling = node.FirstChild;
					newassetnode.SetFlag(AssetNode.AssetPerm.CanModify);
					newassetnode.SetFlag(AssetNode.AssetPerm.CanDelete);
					newassetnode.SetFlag(AssetNode.AssetPerm.CanAdd);
					newassetnode.SetFlag(AssetNode.AssetPerm.CanRemove);

					AssetTree.Add(newassetnode);
					node.FirstChild = newassetnode;
					IconTreeViewItem newitem = new IconTreeViewItem();
					newitem.HeaderText = name;
					newitem.Tag = newassetnode.Id;
					newitem.Icon = Glob.Get().GetFolderIcon(newassetnode.GetIconType());
					if(newassetnode.CanModify)
						newitem.TreeEditEvent += _MainWin._TreeEditEventCallback;
					string tip = newassetnode.Tooltip;
					if(tip != null) {
						newitem.ToolTip = tip;
						ToolTipService.SetInitialShowDelay(newitem, Glob.Get().TreeTooltipDelay);
					}
					it.Items.Add(newitem);
					newnode = newassetnode;
				}
			}
			return newnode;
		}
		/// <summary>
		/// The selected tree item becomes the parent.
		/// </summary>
		public AssetNode CreateNewAssetNode(string name, AssetType type) {
			if (!Application.Current.Dispatcher.CheckAccess()) {
				Func<AssetNode> action = delegate {
					return CreateNewAssetNode(name, type);
				};
				return Application.Current.Dispatcher.Invoke(action);
			}
			IconTreeViewItem item = VisualTree.SelectedItem as IconTreeViewItem;
			return CreateNewAssetNodeIn(name, type, item);
		}
		/// <summary>
		/// Recurses into the first child and then each following sibling before purging the node
		/// itself, so a call removes the node, every later sibling in its chain and all their
		/// descendants from the lists and the TreeView.
		/// </summary>
		public void DeleteAssetNode(AssetNode node) {
			if (node != null) {
				DeleteAssetNode(node.FirstChild);
				AssetNode sibling = node.Sibling;
				while (sibling != null) {
					DeleteAssetNode(sibling);
					sibling = sibling.Sibling;
				}
				// do not send MIDI to device! 
				PurgeAssetNodeFromTree(node);
			}
		}
		/// <summary>
		/// Unlike DeleteAssetNode, the node's siblings stay: only its child chain and the node
		/// itself go, followed by a refresh; null returns false.
		/// </summary>
		public bool DeleteSpecificAssetNode(ref AssetNode node) {
			if (node != null) {
				DeleteAssetNode(node.FirstChild);
				PurgeAssetNodeFromTree(node);
				Refresh();
				return true;
			}
			return false;
		}
		public bool DeleteSelectedAssetNode() {
			AssetNode node = null;
			IconTreeViewItem item = VisualTree.SelectedItem as IconTreeViewItem;
			if (item != null) {
				node = FindAssetNodeById((uint)item.Tag);
			}

			if (node != null && DeleteSpecificAssetNode(ref node)) {
				return true;
			}
			return false;
		}
		/// <summary>
		/// Clears the node's patches, removes its tree item, then unlinks it from its parent's
		/// chain and the flat list.
		/// </summary>
		public void PurgeAssetNodeFromTree(AssetNode node) {
			if (node.Patches.Count > 0) {
				node.Patches.Clear();
			}
			DeleteTreeViewItemFromTreeView(node.Id);
			DeleteAssetNodeFromAssetTree(node.Id);
		}
		/// <summary>
		/// Removes the node from its parent's chain, the flat list and the TreeView but keeps its
		/// children and patches, so ReAttachAssetNode can put it back; nodes without a parent are
		/// ignored.
		/// </summary>
		public void DetachAssetNode(AssetNode node) {
			if (node != null && node.Parent != null) {
				if (node.Parent.FirstChild.Id == node.Id) {
					node.Parent.FirstChild = node.Sibling;
				}
				else {
					// anode trails asibling by one, so on a match the predecessor's Sibling can
					// skip over the node.
					AssetNode anode = node.Parent.FirstChild;
					AssetNode asibling = anode.Sibling;
					
					while (asibling != null) {
						if (asibling.Id == node.Id) {
							anode.Sibling = asibling.Sibling;
							break;
						}
						anode = anode.Sibling;
						asibling = asibling.Sibling;
					}
				}

				node.Parent = null;
				DeleteTreeViewItemFromTreeView(node.Id);
				AssetTree.Remove(node);
				Refresh();
				// Cleared only now, after the chain splice has used it.
				node.Sibling = null;
			}
		}
		/// <summary>
		/// Recreates the tree item for the node and, recursively, for its children appended in
		/// chain order. A nonzero SiblingId inserts before that sibling's item; zero, or a parent
		/// with no items, appends. Each node triggers a Refresh.
		/// </summary>
		void ReAttachVisualNode(AssetNode node, uint ParentId, uint SiblingId) {
			IconTreeViewItem parent = FindTreeViewItemByTag(ParentId);
			IconTreeViewItem newItem = new IconTreeViewItem();
			newItem.Tag = node.Id; ;
			newItem.HeaderText = node.Name;
			newItem.Icon = Glob.Get().GetFolderIcon(node.GetIconType());
			if(node.CanModify) newItem.TreeEditEvent += _MainWin._TreeEditEventCallback;
			string tip = node.Tooltip;
			if (tip != null) {
				newItem.ToolTip = tip;
				ToolTipService.SetInitialShowDelay(newItem, Glob.Get().TreeTooltipDelay);
			}
			if (parent.Items.Count == 0) parent.Items.Add(newItem);
			else {
				if (SiblingId != 0) {
					int index = 0;
					foreach (object o in parent.Items) {
						if ((uint)(o as IconTreeViewItem).Tag == SiblingId) {
							parent.Items.Insert(index, newItem);
							break;
						}
						index++;
					}
				} else
					parent.Items.Insert(parent.Items.Count, newItem);
			}

			AssetNode n = node.FirstChild;
			while (n != null) { ReAttachVisualNode(n, node.Id, 0); n = n.Sibling; }
			Refresh();
		}

		/// <summary>
		/// Runs on the GUI thread, blocking the caller. Links the node before the child with
		/// SiblingId, or at the end when SiblingId is 0; a parent without children takes it as
		/// FirstChild. Then the node gets its parent, re-enters the flat list and gets tree items
		/// again.
		/// </summary>
		public void ReAttachAssetNode(AssetNode node, uint ParentId, uint SiblingId) {
			if (!App.OnGUIThread()) {
				Action action = delegate
				{
					ReAttachAssetNode(node, ParentId, SiblingId);
				};
				Application.Current.Dispatcher.Invoke(action);
				return;
			}
			AssetNode parent = FindAssetNodeById(ParentId);
			if (node != null && parent != null) {
				if (parent.FirstChild == null)
					parent.FirstChild = node;
				else {
					if (parent.FirstChild.Id == SiblingId) {
						node.Sibling = parent.FirstChild;
						parent.FirstChild = node;
					} else {
						AssetNode currentNode = parent.FirstChild;
						if (SiblingId == 0) {
							while (currentNode.Sibling != null) { currentNode = currentNode.Sibling; }
							currentNode.Sibling = node;
						} 
						else {
							// Relies on SiblingId naming a later child of this parent; the walk
							// stops at its predecessor.
							while (currentNode.Sibling.Id != SiblingId) {
								currentNode = currentNode.Sibling;
							}
							node.Sibling = currentNode.Sibling;
							currentNode.Sibling = node;
						}
					}
				}
				node.Parent = parent;
				AssetTree.Add(node);
	
				ReAttachVisualNode(node, ParentId, SiblingId);
			}
		}
	}
}
