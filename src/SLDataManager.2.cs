using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;

namespace WinLibrarian
{
    class SLDataManager
    {
        /// <summary>
        /// Parsed assets document; its first group element, in document order, is where
        /// CreateAssetTree starts the user tree.
        /// </summary>
        private XmlDataDocument _xml_asset_data;
        /// <summary>
        /// Parsed statics document, read both for the static asset subtree and, in LoadStaticData,
        /// for the genre and category lists.
        /// </summary>
        private XmlDataDocument _xml_statics_data;
        /// <summary>
        /// Read once when the instance is created; MakeAutosaveFile clears it after a failed write,
        /// so autosave stays off for the rest of this instance's life.
        /// </summary>
        private bool _AutosaveEnabled = Glob.Get().AutosaveEnabled;

        public SLDataManager()
        {
        }

        private XmlDataDocument LoadXmlFile(string filename)
        {
            XmlDataDocument doc = new XmlDataDocument();
            // With no resolver, external DTDs and entities named in the file are not fetched while
            // loading.
            doc.XmlResolver = null;
            
            try
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    if (fs == null)
                    {
                        string err = "Failed to open asset file: " + filename;
                        throw new Exception(err);
                    }
                    doc.Load(fs);
                }
                if (doc == null)
                {
                    string err = "Error reading data from file: " + filename;
                    throw new Exception(err);
                }
            }
            catch (Exception ex)
            {
                // The error is shown to the user and then rethrown, so a failed load also fails
                // the constructor that called this.
                MessageBox.Show(ex.Message, "MiniNova Librarian startup error", MessageBoxButton.OK, MessageBoxImage.Hand);
                throw ex;
            }

            return doc;
        }

        /// <summary>
        /// Recovery must run before loading, because a "Yes" answer copies the checkpoint over
        /// AssetsFilename and the load below must read that copy; the assets file is read before
        /// the statics file.
        /// </summary>
        public SLDataManager(string StaticsFilename, string AssetsFilename)
        {
            if (Glob.Get().CheckAutosaveFile == true)
            {
                CheckSessionRecoveryFile(AssetsFilename);
            }
            
            _xml_asset_data = LoadXmlFile(AssetsFilename);
            _xml_statics_data = LoadXmlFile(StaticsFilename);
        }

        /// <summary>
        /// Writes the current tree to SessionFileName plus ".ckp". An existing checkpoint is first
        /// renamed to ".tmp" and deleted only after the new one is written, so a failed save leaves
        /// the previous checkpoint on disk as ".tmp"; CheckSessionRecoveryFile deletes such a
        /// leftover before reusing the name.
        /// </summary>
        public void MakeAutosaveFile(ref AssetCollection dataset, string SessionFileName)
        {
            if (_AutosaveEnabled == true)
            {
                string ckp_file = SessionFileName + ".ckp";
                
                try
                {
                    if (File.Exists(ckp_file))
                    {
                        String tmp_file = SessionFileName + ".tmp";                        
                        if (File.Exists(tmp_file))
                        {
                            // File.Move fails when the target exists, so a ".tmp" left by an
                            // earlier failed run is removed first.
                            File.Delete(tmp_file);
                        }
                        File.Move(ckp_file, tmp_file);
                        SaveAssetTreeToXml(ref dataset, ckp_file);
                        File.Delete(tmp_file);
                    }
                    else
                    {
                        SaveAssetTreeToXml(ref dataset, ckp_file);
                    }
                    // The checkpoint's write time is what CheckSessionRecoveryFile compares with
                    // the assets file, so it is stamped with the current time after each
                    // successful save.
                    File.SetLastWriteTime(ckp_file, DateTime.Now);
                }
                catch (Exception ex)
                {
                    // Any failure disables autosave and stops the main window's interval timer
                    // before rethrowing, so the timer does not keep retrying a write that failed.
                    _AutosaveEnabled = false;
                    (Application.Current.MainWindow as Window1).StopAutosaveIntervalTimer();
                    string err = "MiniNova Librarian: autosaver error\n\n";
                    err += ex.Message;
                    throw new Exception(err);
                }
            }
        }

        /// <summary>
        /// Returns true when the two files' contents hash differently; each file is read in full
        /// through the default hash algorithm and the digests are compared as hyphenated hex
        /// strings.
        /// </summary>
        private bool TwoFilesDiffer(string fn1, string fn2)
        {
            HashAlgorithm md5 = HashAlgorithm.Create();
            string hash1, hash2;
            using (FileStream f1 = new FileStream(fn1, FileMode.Open))
            using (FileStream f2 = new FileStream(fn2, FileMode.Open))
            {
                hash1 = BitConverter.ToString(md5.ComputeHash(f1));
                hash2 = BitConverter.ToString(md5.ComputeHash(f2));
            }
            return !(hash1 == hash2);
        }

        /// <summary>
        /// Offers recovery only when both the assets file and its ".ckp" exist, the checkpoint was
        /// written later, and the contents differ. "No" leaves both files as they are and normal
        /// loading goes on; "Cancel" ends startup with a QuitException.
        /// </summary>
        private void CheckSessionRecoveryFile(string filename)
        {
            String ckp_file = filename + ".ckp";
            String tmp_file = filename + ".tmp";

            if (File.Exists(ckp_file) && File.Exists(filename))
            {
                DateTime asset_time = File.GetLastWriteTime(filename);
                DateTime ckup_time = File.GetLastWriteTime(ckp_file);
                // The timestamp test runs first, so the files are only hashed when the checkpoint
                // is newer; an identical but newer checkpoint brings no prompt.
                if ((asset_time.Ticks < ckup_time.Ticks) && TwoFilesDiffer(filename, ckp_file))
                {
                    MessageBoxButton msgbox_buts = MessageBoxButton.YesNoCancel;
                    StringBuilder msg = new StringBuilder();
                    msg.Append("The recovery file [");
                    msg.Append(ckup_time.ToLocalTime().ToString());
                    msg.Append("] is more recent than \nthe startup file [");
                    msg.Append(asset_time.ToLocalTime().ToString());
                    msg.Append("]");
                    msg.Append("\n\nYour last session may have quit unexpectedly.");
                    msg.Append("\nLoad the recovery file?\n\n");
                    String msg_txt = msg.ToString();
                    // The prompt shows both write times, and "Yes" is the default button.
                    MessageBoxResult ans = MessageBox.Show(msg_txt, "MiniNova Librarian - session recovery dialog", msgbox_buts, MessageBoxImage.Exclamation, MessageBoxResult.Yes);
                    if (ans == MessageBoxResult.Yes)
                    {
                        bool set_aside = false;
                        try
                        {
                            // File.Copy without overwrite fails on an existing target, so the
                            // assets file is moved aside first, over a ".tmp" that a failed
                            // autosave left, and put back if the copy fails. The checkpoint
                            // itself is kept.
                            if (File.Exists(tmp_file))
                            {
                                File.Delete(tmp_file);
                            }
                            File.Move(filename, tmp_file);
                            set_aside = true;
                            File.Copy(ckp_file, filename);
                        }
                        catch
                        {
                            if (set_aside)
                            {
                                File.Delete(filename);
                                File.Move(tmp_file, filename);
                            }
                            throw new Exception("MiniNova Libraian - session file recovery error");
                        }
                        // The set-aside copy of the assets file is deleted only after the
                        // checkpoint was copied into place; the checkpoint file stays where it is.
                        File.Delete(tmp_file);
                    }
                    else if (ans == MessageBoxResult.Cancel)
                    {
                        // Raised from inside the constructor, so no SLDataManager is created when
                        // the user cancels.
                        throw new QuitException("Session recovery cancelled by user");
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the collection is null, as for a document node, or when the attribute
        /// is absent; an attribute present with an empty value returns "".
        /// </summary>
        public static string GetXmlAttributeValue(XmlAttributeCollection attrs, string AttrName)
        {
            if (attrs != null)
            {
                XmlNode node = attrs.GetNamedItem(AttrName);
                if (node != null)
                {
                    return node.Value;
                }
            }
            return null;
        }

        public static List<Patch> GetPatchesFromXmlFile(String filename)
        {
            List<Patch> plist = new List<Patch>();
            return plist;
        }

        // this is about searching an XML document 
        private XmlNode ScanTreeNext(XmlNode start)
        {
            // Gives the next node of a depth-first, document-order walk: the first child if there
            // is one, else the next sibling, else the next sibling of the nearest ancestor that
            // has one. The walk is not limited to the subtree of the starting node, and it returns
            // null past the last node of the document.
            XmlNode next = null;

            if (start != null)
            {
                if (start.HasChildNodes)
                {
                    next = start.FirstChild;
                }
                else if (start.NextSibling != null)
                {
                    next = start.NextSibling;
                }
                else
                {
                    // Example: for the last child of a last child, the loop tries the parent's
                    // sibling, then the grandparent's sibling, and so on, and stops at the first
                    // one found or when it passes the document root.
                    start = start.ParentNode;
                    while (next == null && start != null)
                    {
                        next = start.NextSibling;
                        start = start.ParentNode;
                    }
                }
            }
            return next;
        }

        /// <summary>
        /// Searches forward in document order from startnode, including startnode itself and
        /// everything after it, for the first element named tag whose "Name" attribute equals
        /// name_attr and whose req_attr attribute equals req_val; a null name_attr or req_attr
        /// drops that test. With both null, null is returned without searching.
        /// </summary>
        public XmlNode FindGroupNode(string name_attr, string tag, XmlNode startnode, string req_attr, string req_val)
        {
            if (name_attr != null || req_attr != null)
            {
                XmlNode child = startnode;
                // A continue in a do-while jumps to the while test, so when ScanTreeNext returns
                // null the loop ends instead of reading a null node.
                do
                {
                    if (child.NodeType == XmlNodeType.Element && child.Name == tag)
                    {
                        XmlAttributeCollection attrs = child.Attributes;
                        if (attrs != null)
                        {
                            if (name_attr != null && GetXmlAttributeValue(attrs, "Name") != name_attr)
                            {
                                child = ScanTreeNext(child);
                                continue;
                            }

                            if (req_attr != null && GetXmlAttributeValue(attrs, req_attr) != req_val)
                            {
                                child = ScanTreeNext(child);
                                continue;
                            }

                            return child;
                        }
                    }
                    child = ScanTreeNext(child);
                }
                while (child != null);
            }

            return null;
        }

        /// <summary>
        /// Depth-first search over startnode, its following siblings, and their descendants,
        /// returning the first node named tag whose "Name" attribute matches, or any such node when
        /// name is null. Passing a whole document works because a document has no siblings and no
        /// attributes, and the search moves straight into its children.
        /// </summary>
        public XmlNode FindNode(string name, string tag, XmlNode startnode)
        {
            XmlNode node = null;

            for (XmlNode xNode = startnode; xNode != null; xNode = xNode.NextSibling)
            {
                if (xNode.Name == tag)
                {
                    if ((name == null) || (GetXmlAttributeValue(xNode.Attributes, "Name") == name))
                    {
                        node = xNode;
                        break;
                    }
                }

                // The descent starts at the first element child; the recursive call then walks
                // that child's following siblings, so every later child is covered, while
                // non-element children before it are passed over.
                if (xNode.HasChildNodes)
                {

                    XmlNodeList nList = xNode.ChildNodes;
                    var enumerator = nList.OfType<XmlElement>();
                    if (enumerator.Count() > 0)
                    {
                        XmlNode child = enumerator.First();
                        node = FindNode(name, tag, child);
                        if (node != null)
                        {
                            break;
                        }
                    }
                }
            }

            return node;
        }

        /// <summary>
        /// Fetches the text at url, parses it as XML and adds each direct child of its first group
        /// element that carries the asset tag as a patch of node. An empty result, as after a fetch
        /// error, or null for an unsupported scheme, adds nothing; text that does not parse makes
        /// LoadXml throw to the caller.
        /// </summary>
        private void AddWebAssetsToAssetSet(AssetNode node, string url)
        {
            String code = GetHtmlPageAsLine(url);
            
            if (code != null && code.Length > 0)
            {
                XmlDataDocument doc = new XmlDataDocument();
                doc.XmlResolver = null;
                doc.LoadXml(code);

                XmlNode top = FindNode(null, Glob.Get().XmlAssetGroupTag, doc);
                if (top != null)
                {
                    if (top.HasChildNodes)
                    {
                        XmlNodeList nList = top.ChildNodes;
                        var enumerator = nList.OfType<XmlElement>();
                        if (enumerator.Count() > 0)
                        {
                            // The loop runs over all child nodes, but only those named with the
                            // asset tag are cast and added, so text and comment nodes are passed
                            // over.
                            foreach (XmlNode child in nList)
                            {
                                if (child.Name == Glob.Get().XmlAssetTag)
                                {
                                    node.AddPatch((XmlElement)child);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the first InsertPoint in tree with the head of the statics list and inserts the
        /// remaining static nodes right after it. Both lists are in preorder, so the inserted block
        /// keeps the statics in preorder within the user tree; a null list, or a tree without an
        /// InsertPoint, leaves tree unchanged.
        /// </summary>
        public void MergeStaticsWithAssetTree(List<AssetNode> tree, List<AssetNode> stat)
        {
            if (tree == null || stat == null)
            {
                return;
            }

            AssetNode ins = null;
            
            // ix ends as the list index of the insert point; it is reused below both to overwrite
            // that slot and as the position for the inserts.
            int ix = 0;
            foreach (AssetNode node in tree)
            {
                if (node is InsertPoint)
                {
                    ins = (AssetNode)node;
                    break;
                }
                ix++;
            }

            if (ins != null)
            {
                AssetNode parent = ins.Parent;

                AssetNode head_node = stat[0];

                // The insert point is unlinked from its parent's child chain by pointing either
                // the parent's FirstChild or its previous sibling at the static head.
                if (parent.FirstChild.Equals(ins))
                {
                    parent.FirstChild = head_node;
                }
                else
                {
                    AssetNode next;
                    for (next = parent.FirstChild; next != null; next = next.Sibling)
                    {
                        if (next.Sibling == ins)
                        {
                            next.Sibling = head_node;
                            break;
                        }
                    }
                }

                // Taking over the insert point's Sibling completes the splice, so the siblings
                // that followed the insert point now follow the static head.
                head_node.Sibling = ins.Sibling;
                // AddAssetTreeToXml reads this flag and writes the node back as an InsertPoint
                // named "insert" with permission "I", leaving out its patches and child items.
                head_node.NodeIsInsert = true;  // UI

                head_node.Parent = parent;
                head_node.Depth = ins.Depth;
                tree[ix] = head_node;

                // Static nodes were built with depths starting at 0, so each is shifted by the
                // insert point's depth; for example, with the insert point at depth 2, a static
                // node at depth 1 ends at depth 3. Depth-0 nodes after the head are given the
                // insert point's parent as their own parent.
                for (int s = 1; s < stat.Count; s++)
                {
                    if (stat[s].Depth == 0)
                    {
                        stat[s].Parent = parent;
                    }
                    stat[s].Depth += ins.Depth;
                    tree.Insert(++ix, stat[s]);
                }
            }
        }

        /// <summary>
        /// Walks elem and its following siblings at one level, turning each group element into an
        /// AssetNode added to tree and recursing into its element children at depth + 1. Each node
        /// is added before its children, so tree is filled in preorder. Asset elements become
        /// patches of parent and are not added to tree.
        /// </summary>
        public void AddXmlElementToAssetTree(ref List<AssetNode> tree, AssetNode parent, XmlElement elem, int depth)
        {
            if (elem == null)
            {
                return;
            }

            XmlNode child = elem;

            AssetNode sibling = null;
            bool isFirst = true;

            while (child != null)
            {
                AssetNode node = null;

                // An element with no "Class" attribute gets a null class, which matches no case
                // and is skipped with its contents, just like an unknown class.
                if (child.Name == Glob.Get().XmlAssetGroupTag)
                {
                    XmlAttributeCollection attrs = child.Attributes;

                    string cls = GetXmlAttributeValue(attrs, "Class");
                    string name = GetXmlAttributeValue(attrs, "Name");
                    
                    switch (cls)
                    {
                        case "Root":
                            node = new RootNode(name, parent, depth);
                            break;
                        case "Computer":
                            node = new ComputerNode(name, parent, depth);
                            break;
                        case "Library":
                            node = new LibraryNode(name, parent, depth);
                            break;
                        case "Folder":
                            node = new FolderNode(name, parent, depth);
                            break;
                        case "Factory":
                            node = new FactoryNode(name, parent, depth);
                            break;
                        case "Synth":
                            node = new SynthNode(name, parent, depth);
                            break;
                        case "Bank":
                            node = new BankNode(name, parent, depth);
                            break;
                        case "Grabber":
                            node = new GrabNode(name, parent, depth);
                            break;
                        case "Device":
                            node = new DeviceNode(name, parent, depth);
                            break;
                        case "Url":
                            node = new UrlNode(name, parent, depth);
                            break;
                        case "InsertPoint":
                            node = new InsertPoint(name, parent, depth);
                            break;
                        default:
                            // An unknown class is skipped, with its contents.
                            child = child.NextSibling;
                            continue;
                    }

                    // InnerText joins the text of every descendant; for a Url group it is the
                    // address that is fetched below.
                    node.Content = child.InnerText;
                    
                    // Permission letters are upper-cased, so "ma" sets CanModify and CanAdd. O, P
                    // and Q are accepted without effect, and any other letter, including the "I"
                    // written for insert points, is ignored.
                    string perms = GetXmlAttributeValue(attrs, "Perm") ?? "";
                    perms = perms.ToUpper();
                    for (int p = 0; p < perms.Length; p++)
                    {
                        switch (perms[p])
                        {
                            case 'O':
                            case 'P':
                            case 'Q':
                                break;
                            case 'M':
                                node.SetFlag(AssetNode.AssetPerm.CanModify);
                                break;
                            case 'D':
                                node.SetFlag(AssetNode.AssetPerm.CanDelete);
                                break;
                            case 'A':
                                node.SetFlag(AssetNode.AssetPerm.CanAdd);
                                break;
                            case 'R':
                                node.SetFlag(AssetNode.AssetPerm.CanRemove);
                                break;
                            case 'L':
                                node.SetFlag(AssetNode.AssetPerm.Locked);
                                break;
                            case 'N':
                                node.SetFlag(AssetNode.AssetPerm.NoCopy);
                                break;
                            default:
                                break;
                        }
                    }

                    // The first node created at this level becomes the parent's FirstChild, and
                    // each later one is linked from the one before it; skipped elements do not use
                    // up the first slot because they continue before this point.
                    if (isFirst == true)
                    {
                        isFirst = false;
                        if (parent != null)
                        {
                            parent.FirstChild = node;
                        }
                    }

                    if (sibling != null)
                    {
                        sibling.Sibling = node;
                    }

                    tree.Add(node);

                    // A Url group takes its patches from the fetched address; its XML children are
                    // not read.
                    if (node.Type == AssetType.Url)
                    {
                        AddWebAssetsToAssetSet(node, child.InnerText);
                    }
                    else
                    {
                        if (child.HasChildNodes)
                        {
                            XmlNodeList nList = child.ChildNodes;
                            var enumerator = nList.OfType<XmlElement>();
                            if (enumerator.Count() > 0)
                            {
                                XmlNode first_child = enumerator.First();
                                AddXmlElementToAssetTree(ref tree, node, (XmlElement)first_child, depth + 1);
                            }
                        }
                    }
                    sibling = node;
                }
                
                // Asset elements at the top level, where parent is null, are dropped.
                if (child.Name == Glob.Get().XmlAssetTag)
                {
                    if (parent != null)
                    {
                        parent.AddPatch((XmlElement)child);
                    }
                }

                child = child.NextSibling;
            }
        }
        
        /// <summary>
        /// Builds the statics and user lists separately, then merges the statics into the user
        /// list. A document without a group element gives a null start node, the cast of null
        /// succeeds, and AddXmlElementToAssetTree returns at once, leaving that list empty.
        /// </summary>
        public List<AssetNode> CreateAssetTree()
        {
            List<AssetNode> s_tree = new List<AssetNode>();

            if (_xml_statics_data != null)
            {
                XmlNode static_node = FindNode(null, Glob.Get().XmlAssetGroupTag, _xml_statics_data);
                AddXmlElementToAssetTree(ref s_tree, null, (XmlElement)static_node, 0);
            }
            
            List<AssetNode> tree = new List<AssetNode>(); 
            
            if (_xml_asset_data != null)
            {
                XmlNode user_node = FindNode(null, Glob.Get().XmlAssetGroupTag, _xml_asset_data);
                AddXmlElementToAssetTree(ref tree, null, (XmlElement)user_node, 0);
            }

            // Called even when one list is empty; the result is the user list with the static
            // nodes spliced in where its first InsertPoint was.
            MergeStaticsWithAssetTree(tree, s_tree);
            
            return tree;
        }

        private XmlAttribute CreateXmlAttrNV(ref XmlDataDocument doc, string name, string value)
        {
            XmlAttribute attr = doc.CreateAttribute(name);
            attr.Value = value;
            return attr;
        }

        /// <summary>
        /// Writes one patch as an asset element with Name, Gen and Cat attributes; StringPatch is
        /// assigned as markup, so it becomes child XML of the element and must itself be
        /// well-formed for the assignment to succeed.
        /// </summary>
        private XmlElement AddPatchToXmlAssetSet(ref XmlDataDocument doc, Patch p)
        {              
            XmlElement p_item = doc.CreateElement(Glob.Get().XmlAssetTag);
            p_item.Attributes.Append(CreateXmlAttrNV(ref doc, "Name", p.Name));
            p_item.Attributes.Append(CreateXmlAttrNV(ref doc, "Gen", p.GenIx.ToString()));
            p_item.Attributes.Append(CreateXmlAttrNV(ref doc, "Cat", p.CatIx.ToString()));
            p_item.InnerXml = p.StringPatch;
            return p_item;
        }

        /// <summary>
        /// Builds the saved XML from the tree view's items instead of from the AssetNode list, so
        /// the file follows the structure and order on screen. Each item's Tag holds the node id
        /// looked up in bundle. Each element is appended to parent only after its patches and
        /// children are added.
        /// </summary>
        public void AddAssetTreeToXml(ref XmlDataDocument doc, ref AssetCollection bundle, ItemCollection items, ref XmlElement parent)
        {
            foreach (object item in items)
            {
                IconTreeViewItem ti = item as IconTreeViewItem;

                XmlElement element = doc.CreateElement(Glob.Get().XmlAssetGroupTag);
                AssetNode node = bundle.FindAssetNodeById((uint)ti.Tag);
                string cls_kw;
                if (node.NodeIsInsert == true)
                {
                    InsertPoint n = new InsertPoint();
                    cls_kw = n.GetClassKeyword();
                }
                else
                {
                    cls_kw = node.GetClassKeyword();
                }

                element.Attributes.Append(CreateXmlAttrNV(ref doc, "Class", cls_kw));
                element.Attributes.Append(CreateXmlAttrNV(ref doc, "Name", node.NodeIsInsert == true ? "insert" : node.Name));

                // Letters are written in the order A, M, R, D, L, N, all of which
                // AddXmlElementToAssetTree maps back to the same flags on load.
                string perms = "";
                if (node.CanAddContents == true)
                {
                    perms += 'A';
                }
                if (node.CanModify == true)
                {
                    perms += 'M';
                }
                // A GrabNode always gets R, even when CanRemoveContents is false.
                if (node.CanRemoveContents == true || node is GrabNode)
                {
                    perms += 'R';
                }
                if (node.CanDelete == true)
                {
                    perms += 'D';
                }
                if (node.Locked == true)
                {
                    perms += 'L';
                }
                if (node.NoCopy == true)
                {
                    perms += 'N';
                }
                // An insert point's permissions are replaced by the single letter "I" whatever
                // flags the node had.
                if (node.NodeIsInsert == true)
                {
                    perms = "I";
                }

                element.Attributes.Append(CreateXmlAttrNV(ref doc, "Perm", perms));

                // A Url group stores only its address; the patches fetched from it are not saved
                // and are fetched again on load.
                if (node.Type == AssetType.Url)
                {
                    element.InnerText = node.Content;
                }
                else // not a url
                {
                    if (node.NodeIsInsert == false)
                    {
                        // patches
                        if (node.Patches.Count > 0)
                        {
                            foreach (Patch p in node.Patches)
                            {
                                element.AppendChild(AddPatchToXmlAssetSet(ref doc, p));
                            }
                        }

                        // folders etc
                        if (ti.Items.Count > 0)
                        {
                            AddAssetTreeToXml(ref doc, ref bundle, ti.Items, ref element);
                        }
                    }
                }

                parent.AppendChild(element);
            }
        }

        /// <summary>
        /// Writes the whole tree to filename as an XML declaration followed by an APPLICATION_ASSET
        /// root holding a preferences element and an ASSET_SETS element with the group elements. An
        /// empty AssetTree writes an empty ASSET_SETS. FileMode.Create replaces any existing file.
        /// </summary>
        public void SaveAssetTreeToXml(ref AssetCollection tree, string filename)
        {
            XmlDataDocument doc = new XmlDataDocument();

            XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", null, "yes");
            XmlElement root = doc.CreateElement("APPLICATION_ASSET");
            XmlAttribute root_attr = doc.CreateAttribute("Version");
            root_attr.Value = "1.2";
            root.Attributes.Append(root_attr);

            // The new document has no document element yet, so topNode is null and InsertBefore
            // appends the declaration, keeping it ahead of the root appended next.
            XmlElement topNode = doc.DocumentElement;
            doc.InsertBefore(xmldecl, topNode);
            doc.AppendChild(root);

            XmlElement prefs = doc.CreateElement("APPLICATION_PREFS");
            XmlAttribute prefs_attr = doc.CreateAttribute("Name");
            prefs_attr.Value = "banana";
            prefs.Attributes.Append(prefs_attr);
            root.AppendChild(prefs);

            XmlElement sets = doc.CreateElement("ASSET_SETS");
            if (tree.AssetTree.Count > 0)
            {
                AddAssetTreeToXml(ref doc, ref tree, tree.VisualTree.Items, ref sets);
            }
            
            root.AppendChild(sets);

            using (FileStream fs = new FileStream(filename, FileMode.Create))
            {
                if (fs == null)
                {
                    throw new Exception("Asset .nun file open failed");
                }
                doc.Save(fs);
            }
        }


        private string GetHtmlPageAsLine(string url)
        {
            string html_page = null;

            if (url.StartsWith("file://"))
            {
                html_page = GetUrlFileAsLine(url);
            }
            else if (url.StartsWith("http://"))
            {
                html_page = GetUrlHttpAsLine(url);
            }

            return html_page;
        }

        /// <summary>
        /// Reads the whole resource through a FileWebRequest. On any error the message is shown and
        /// "" is returned, which the caller treats as no content; the reader and response are
        /// closed in both cases.
        /// </summary>
        private string GetUrlFileAsLine(string url)
        {
            string result = "";
            FileWebRequest fileWebRequest = null;
            FileWebResponse fileWebResponse = null;
            StreamReader streamReader = null;

            try
            {
                fileWebRequest = (FileWebRequest)WebRequest.Create(url);
                fileWebResponse = (FileWebResponse)fileWebRequest.GetResponse();
                // The bytes are decoded as ASCII, so a byte outside that range becomes '?' in the
                // text handed to the XML parser.
                streamReader = new StreamReader(fileWebResponse.GetResponseStream(), Encoding.ASCII);
                result = streamReader.ReadToEnd();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "SingLibWin error", MessageBoxButton.OK);
            }
            finally
            {
                if (streamReader != null)
                {
                    streamReader.Close();
                }
                if (fileWebResponse != null)
                {
                    fileWebResponse.Close();
                }
            }
            return result;
        }
        
        /// <summary>
        /// Same steps as GetUrlFileAsLine through an HttpWebRequest: the whole body is decoded as
        /// ASCII, and a failure is shown in a message box and returns "".
        /// </summary>
        private string GetUrlHttpAsLine(string url)
        {
            string result = "";
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;
            StreamReader streamReader = null;

            try
            {
                httpRequest = (HttpWebRequest)WebRequest.Create(url);
                httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                streamReader = new StreamReader(httpResponse.GetResponseStream(), Encoding.ASCII);
                result = streamReader.ReadToEnd();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "SingLibWin error", MessageBoxButton.OK);
            }
            finally
            {
                if (streamReader != null)
                {
                    streamReader.Close();
                }
                if (httpResponse != null)
                {
                    httpResponse.Close();
                }
            }
            return result;
        }

        public void LoadPreferences()
        {
        }

        /// <summary>
        /// Appends to the given lists without clearing them: the text of each gen-tagged element
        /// directly under the first genres container in the statics document, then likewise for
        /// categories, both in document order. A missing container adds nothing to its list.
        /// </summary>
        public void LoadStaticData(List<CIndexedString> genres, List<CIndexedString> categories)
        {
            if (_xml_statics_data == null)
            {
                return;
            }

            XmlNode root_node = null;

            root_node = FindNode(null, Glob.Get().XmlStaticGenresTag, _xml_statics_data);
            if (root_node != null)
            {
                if (root_node.HasChildNodes)
                {
                    XmlNodeList nList = root_node.ChildNodes;
                    var enumerator = nList.OfType<XmlElement>();
                    foreach (var item in enumerator)
                    {
                        if (item.Name == Glob.Get().XmlGenTag)
                        {
                            genres.Add(new CIndexedString(item.InnerText));
                        }
                    }
                }
            }

            root_node = FindNode(null, Glob.Get().XmlStaticCategoriesTag, _xml_statics_data);
            if (root_node != null)
            {
                if (root_node.HasChildNodes)
                {
                    XmlNodeList nList = root_node.ChildNodes;
                    var enumerator = nList.OfType<XmlElement>();
                    foreach (var item in enumerator)
                    {
                        if (item.Name == Glob.Get().XmlCatTag)
                        {
                            categories.Add(new CIndexedString(item.InnerText));
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Writes the flat list to the console in list order, one line per node, with -1 as the
        /// parent id of top-level nodes; a level above 0 also lists each node's patch names.
        /// </summary>
        public void DumpAssetTree(List<AssetNode> tree, int level)
        {
            if (tree == null)
            {
                return;
            }

            Console.WriteLine("\nAsset Tree\n----------\n");
            foreach (AssetNode node in tree)
            {
                Console.WriteLine("Node - Level:{0} - Name:{1} - ID:{2} - ParentId = {3} PCount = {4}", node.Depth, node.Name, node.Id, node.Parent == null ? -1 : (int)node.Parent.Id, node.Patches.Count);
                List<Patch> plist = node.Patches;
                if (level > 0)
                {
                    if (plist.Count > 0)
                    {
                        foreach (var x in plist)
                        {
                            Console.WriteLine("   asset: Name = {0}", x.Name);
                        }
                    }
                }
            }
        }
    }
}
