/*
 * Reads a statics XML file and an assets XML file into documents and builds from them one flat,
 * pre-order list of AssetNode objects linked by parent, first-child and sibling references; it
 * also writes the tree shown in the UI back to XML. The two-file constructor must run first: it
 * may offer to restore the assets file from its .ckp checkpoint, then loads the two documents that
 * CreateAssetTree and LoadStaticData read. CreateAssetTree builds a list from each document, pulls
 * in remote assets for Url groups and splices the statics into the assets list at its InsertPoint
 * node. MakeAutosaveFile writes the .ckp checkpoint that the recovery check later compares against
 * the session file.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using System.Security.Cryptography;

namespace WinLibrarian
{
    class SLDataManager
    {
        private XmlDataDocument _xml_asset_data;
        private XmlDataDocument _xml_statics_data;
        /// <summary>
        /// Read from the global settings once, when the instance is created; a failed autosave
        /// turns it off for the rest of this instance's life.
        /// </summary>
        private bool _AutosaveEnabled = Glob.Get().AutosaveEnabled;

        /// <summary>
        /// Leaves both documents null, so CreateAssetTree then returns an empty list and
        /// LoadStaticData adds nothing.
        /// </summary>
        public SLDataManager()
        {
        }

        /// <summary>
        /// Parses a whole file into a new document; on any failure it shows the error in a message
        /// box and rethrows, so a bad file stops construction.
        /// </summary>
        private XmlDataDocument LoadXmlFile(string filename)
        {
            XmlDataDocument new_doc = new XmlDataDocument();
            // A null resolver keeps the parser from fetching external DTDs or entities that the
            // file references.
            new_doc.XmlResolver = null;

            try
            {
                using (FileStream fStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    if (fStream == null)
                    {
                        throw (new Exception("Failed to open asset file: " + filename));
                    }

                    new_doc.Load(fStream);
                }
                if (new_doc == null)
                {
                    throw (new Exception("Error reading data from file: " + filename));
                }
            }
            catch (Exception e)
            {

                MessageBox.Show(e.Message, "MiniNova Librarian startup error", MessageBoxButton.OK, MessageBoxImage.Error);
                throw (e);
            }
            return new_doc;
        }
        /// <summary>
        /// The recovery check runs before the loads so that, if the user accepts, the checkpoint
        /// has already been copied over the assets file and is what gets parsed. It can throw
        /// QuitException when the user cancels. Only the assets file is checked; the statics file
        /// is read as given.
        /// </summary>
        public SLDataManager(string StaticsFilename, string AssetsFilename)
        {
            // if the checkbox is checked, if there is a file with this session name suffixed ".ckp"
            // and it is newer than the specified file, ask the user which one to open, with 
            // the newer one as default
            if (Glob.Get().CheckAutosaveFile == true)
            {
                CheckSessionRecoveryFile(AssetsFilename);
            }

            _xml_asset_data = LoadXmlFile(AssetsFilename);
            _xml_statics_data = LoadXmlFile(StaticsFilename);
        }

        /// <summary>
        /// Writes the dataset to SessionFileName + ".ckp". An existing checkpoint is first renamed
        /// to .tmp, replacing any older .tmp, so a save that throws leaves the previous checkpoint
        /// on disk as .tmp; the .tmp is deleted only after the new save returns.
        /// </summary>
        public void MakeAutosaveFile(ref AssetCollection dataset, string SessionFileName)
        {
            if (_AutosaveEnabled == true)
            {
                string new_session_filename = SessionFileName + ".ckp";
                try
                {
                    if (File.Exists(new_session_filename))
                    {
                        string temp_filename = SessionFileName + ".tmp";
                        if (File.Exists(temp_filename))
                        {
                            File.Delete(temp_filename);
                        }
                        File.Move(new_session_filename, temp_filename);
                        SaveAssetTreeToXml(ref dataset, new_session_filename);
                        File.Delete(temp_filename);
                    }
                    else
                    {
                        SaveAssetTreeToXml(ref dataset, new_session_filename);
                    }
                    // Stamps the checkpoint with the current time so CheckSessionRecoveryFile sees
                    // it as newer than the session file saved before it.
                    File.SetLastWriteTime(new_session_filename, DateTime.Now);
                }
                catch (Exception e)
                {
                    // Any I/O or save failure disables autosave for this instance and stops the
                    // main window's interval timer, so later ticks do not retry; the caller still
                    // receives the wrapped exception.
                    _AutosaveEnabled = false;
                    Window1 main_win = (Window1)Application.Current.MainWindow;
                    main_win.StopAutosaveIntervalTimer();
                    throw (new Exception("MiniNova Librarian: autosaver error\n\n" + e.Message));
                }
            }
        }
        /// <summary>
        /// Hashes each file's full contents with the same default algorithm and compares the
        /// hyphenated hex strings that BitConverter produces, such as "0A-1F-..."; equal contents
        /// give equal strings, so false means the files are identical. Both files must exist, as
        /// FileMode.Open throws otherwise.
        /// </summary>
        private bool TwoFilesDiffer(string fn1, string fn2)
        {
            HashAlgorithm hash = HashAlgorithm.Create();
            string newHash, oldHash;
            using (FileStream fNew = new FileStream(fn1, FileMode.Open))
            using (FileStream fOld = new FileStream(fn2, FileMode.Open))
            {
                newHash = BitConverter.ToString(hash.ComputeHash(fNew));
                oldHash = BitConverter.ToString(hash.ComputeHash(fOld));
            }

            return (newHash != oldHash);
        }

        /// <summary>
        /// Offers the checkpoint only when both files exist, the checkpoint's last write time is
        /// strictly later than the session file's, and their contents differ. For example, a
        /// session file written at 10:00 and a checkpoint at 10:05 with different bytes brings up
        /// the dialog; equal times or identical contents skip it silently.
        /// </summary>
        private void CheckSessionRecoveryFile(string filename)
        {
            string recoveryname = filename + ".ckp";
            // holding files
            string temp_filename = filename + ".tmp";

            // if there is a recovery file and if the present file
            // has been modified since the session recovery file
            // was made, offer user to load the recovery file rather
            // than the startup file
            if ((File.Exists(recoveryname)) && (File.Exists(filename)))
            {
                DateTime TimeNewestSession;
                DateTime TimeRecovery;

                TimeNewestSession = File.GetLastWriteTime(filename);
                TimeRecovery = File.GetLastWriteTime(recoveryname);
                if (TimeNewestSession.Ticks < TimeRecovery.Ticks)
                {
                    if (TwoFilesDiffer(filename, recoveryname))
                    {
                        MessageBoxButton btn = MessageBoxButton.YesNoCancel;
                        StringBuilder BoxText = new StringBuilder();
                        BoxText.Append("The recovery file [");
                        BoxText.Append(TimeRecovery.ToLocalTime().ToString());
                        BoxText.Append("] is more recent than \n");
                        BoxText.Append("the startup file [");
                        BoxText.Append(TimeNewestSession.ToLocalTime().ToString());
                        BoxText.Append("]\n\n");
                        BoxText.Append("Your last session may have quit unexpectedly.\n");
                        BoxText.Append("Load the recovery file?\n\n");
                        MessageBoxResult result;
                        // Yes is the default button. Yes replaces the session file with a copy of
                        // the checkpoint, No leaves it unchanged, and Cancel throws QuitException
                        // to end startup.
                        result = MessageBox.Show(BoxText.ToString(), "MiniNova Librarian - session recovery dialog", btn, MessageBoxImage.Warning, MessageBoxResult.Yes);
                        if (result == MessageBoxResult.Yes)
                        {
                            bool set_aside = false;
                            try
                            {
                                // The session file is set aside as .tmp before the copy, over a
                                // .tmp that a failed autosave left. If the copy fails it is put
                                // back; it is deleted only after the checkpoint is in place.
                                if (File.Exists(temp_filename))
                                {
                                    File.Delete(temp_filename);
                                }
                                File.Move(filename, temp_filename);
                                set_aside = true;
                                File.Copy(recoveryname, filename);
                            }
                            catch
                            {
                                // The rename is undone only if it happened: whatever the failed
                                // copy left at the session name is removed and the set-aside
                                // original is moved back before the error is raised.
                                if (set_aside)
                                {
                                    File.Delete(filename);
                                    File.Move(temp_filename, filename);
                                }
                                throw (new Exception("MiniNova Libraian - session file recovery error"));
                            }
                            // Reached only after the copy succeeded, so the set-aside original is
                            // no longer needed.
                            File.Delete(temp_filename);
                        }
                        else
                        {
                            if (result == MessageBoxResult.Cancel)
                            {
                                throw (new QuitException("Session recovery cancelled by user"));
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns null both when the collection is null and when the attribute is absent, so
        /// callers treat a missing attribute like a null value.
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

        public static List<Patch> GetPatchesFromXmlFile(string filename)
        {
            List<Patch> plist = new List<Patch>();

            return plist;
        }

        /// <summary>
        /// Returns the document-order successor of start: its first child, else its next sibling,
        /// else the next sibling of the nearest ancestor that has one, or null past the last node.
        /// For &lt;a&gt;&lt;b/&gt;&lt;c/&gt;&lt;/a&gt;, b gives c, and c climbs to a and further
        /// up. The walk covers every node type, not just elements, and is not limited to start's
        /// subtree.
        /// </summary>
        private XmlNode ScanTreeNext(XmlNode start)
        {
            XmlNode next_node = null;

            if (start != null)
            {
                if (start.HasChildNodes)
                {
                    next_node = start.FirstChild;
                }
                else
                {
                    if (start.NextSibling != null)
                    {
                        next_node = start.NextSibling;
                    }
                    else
                    {
                        start = start.ParentNode;

                        while (next_node == null && start != null)
                        {
                            next_node = start.NextSibling;
                            start = start.ParentNode;
                        }
                    }
                }
            }
            return next_node;
        }

        /// <summary>
        /// Walks forward in document order from startnode and returns the first element with the
        /// given tag whose Name attribute equals name_attr when that is given, and whose req_attr
        /// attribute equals req_val when that is given. With both filters null it returns null at
        /// once rather than matching any element. A null req_val matches an element lacking
        /// req_attr, since a missing attribute reads as null.
        /// </summary>
        public XmlNode FindGroupNode(string name_attr, string tag, XmlNode startnode, string req_attr, string req_val)
        {
            if (name_attr != null || req_attr != null)
            {
                XmlNode curr_node = startnode;

                while (curr_node != null)
                {
                    if (curr_node.NodeType == XmlNodeType.Element && curr_node.Name == tag)
                    {
                        XmlAttributeCollection attrs = curr_node.Attributes;

                        if (attrs != null)
                        {
                            if (name_attr != null)
                            {
                                string node_name = GetXmlAttributeValue(attrs, "Name");
                                if (node_name != name_attr)
                                {
                                    // Each continue has already advanced, so it skips the advance
                                    // at the end of the loop.
                                    curr_node = ScanTreeNext(curr_node);
                                    continue;
                                }
                            }

                            if (req_attr != null)
                            {
                                string attr_value = GetXmlAttributeValue(attrs, req_attr);
                                if (attr_value != req_val)
                                {
                                    curr_node = ScanTreeNext(curr_node);
                                    continue;
                                }
                            }
                            return curr_node;
                        }
                    }
                    curr_node = ScanTreeNext(curr_node);
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that checks the current node, recurses into its first element child
        /// (the recursive call then covers that child's siblings), and then moves to the next
        /// sibling. It never climbs to a parent, so only startnode, its following siblings and
        /// their descendants are searched. A null name matches any node with the tag.
        /// </summary>
        public XmlNode FindNode(string name, string tag, XmlNode startnode)
        {
            XmlNode found_node = null;

            XmlNode curr_node = startnode;

            while (curr_node != null && found_node == null)
            {
                if (curr_node.Name == tag)
                {
                    if (name == null || GetXmlAttributeValue(curr_node.Attributes, "Name") == name)
                    {
                        found_node = curr_node;
                        break;
                    }
                }
                if (curr_node.HasChildNodes)
                {
                    // The recursion starts at the first element child, passing over leading text,
                    // comments or a declaration.
                    var children = curr_node.ChildNodes.OfType<XmlElement>();
                    if (children.Count<XmlElement>() > 0)
                    {
                        XmlNode child = children.First();
                        found_node = FindNode(name, tag, child);
                        if (found_node != null)
                            break;
                    }
                }
                curr_node = curr_node.NextSibling;
            }
            return found_node;
        }

        /// <summary>
        /// Loads the text at url, parses it as XML, finds the first asset-group element in it, and
        /// adds each of that element's direct asset children to node as patches. An empty or failed
        /// fetch yields an empty string and adds nothing; text that is not well-formed XML makes
        /// LoadXml throw out of the tree build.
        /// </summary>
        private void AddWebAssetsToAssetSet(AssetNode node, string url)
        {
            string metadata = GetHtmlPageAsLine(url);
            if ((metadata != null) && (metadata.Length > 0))
            {
                XmlDataDocument remote_doc = new XmlDataDocument();
                remote_doc.XmlResolver = null;
                remote_doc.LoadXml(metadata);

                XmlNode web_node = FindNode(null, Glob.Get().XmlAssetGroupTag, remote_doc);
                if (web_node != null && web_node.HasChildNodes)
                {
                    for (XmlNode item = web_node.FirstChild; item != null; item = item.NextSibling)
                    {
                        if (item.Name == Glob.Get().XmlAssetTag)
                        {
                            node.AddPatch((XmlElement)item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the first InsertPoint in the flat list with the statics list. stat[0] takes the
        /// insert point's place both in its parent's child chain and at the same list index, and
        /// the remaining statics are inserted right after it, in order. With no InsertPoint the
        /// statics are not added. A found insert point requires a non-empty stat and a non-null
        /// parent.
        /// </summary>
        public void MergeStaticsWithAssetTree(List<AssetNode> tree, List<AssetNode> stat)
        {
            if (tree == null || stat == null)
            {
                return;
            }

            AssetNode insert_point = null;
            int tree_position = 0;
            foreach (AssetNode a in tree)
            {
                if (a is InsertPoint)
                {
                    insert_point = a;
                    break;
                }
                tree_position++;
            }

            if (insert_point != null)
            {
                AssetNode parent = insert_point.Parent;
                AssetNode first_insert = stat[0];

                // if the insert point is the 1st child reset the parent's first child
                if (parent.FirstChild.Equals(insert_point) == true)
                {
                    parent.FirstChild = first_insert;
                }
                else
                {
                    // iterate through the tree listing the nodes until "insert_point" is found - reset
                    // the next sibling to the first of the insert nodes

                    AssetNode ptr = parent.FirstChild;
                    while (ptr != null)
                    {
                        if (ptr.Sibling == insert_point)
                        {
                            ptr.Sibling = first_insert;
                            break;
                        }
                        ptr = ptr.Sibling;
                    }
                }

                // set last of the inserted nodes to insert point's next sibling
                first_insert.Sibling = insert_point.Sibling;
                // Marks the node so that saving writes it back as an insert point rather than as
                // its static contents.
                first_insert.NodeIsInsert = true;
                first_insert.Parent = parent;
                // The first static node takes the insert point's depth outright, whereas the rest
                // have that depth added to their own.
                first_insert.Depth = insert_point.Depth;

                tree[tree_position] = first_insert;

                // iterate through the static nodes, re-stitching the parents of the first nodes, and
                // setting the indentation level (depth) of the rest to be adjusted such that they
                // are placed correctly in the whole tree
                //
                // (and inserting them in the tree node list)
                for (int i = 1; i < stat.Count; i++)
                {
                    // Top-level statics (depth 0) are re-parented under the insert point's parent;
                    // deeper ones keep their own parents.
                    if (stat[i].Depth == 0)
                        stat[i].Parent = parent;

                    // With the insert point at depth 2, a static node at depth 1 becomes depth 3.
                    stat[i].Depth += insert_point.Depth;
                    // Pre-incrementing keeps the statics contiguous and in their own order right
                    // after first_insert.
                    tree.Insert(++tree_position, stat[i]);
                }
            }
        }

        /// <summary>
        /// Turns elem and each of its following siblings into asset nodes under parent, appending
        /// each node to the flat list before its descendants, so the list ends up in pre-order.
        /// Group elements become nodes chosen by their Class attribute. Asset elements at this
        /// level are added as patches to parent, and are dropped when parent is null. Other nodes,
        /// such as text, are passed over.
        /// </summary>
        public void AddXmlElementToAssetTree(ref List<AssetNode> tree, AssetNode parent,
                                                            XmlElement elem, int depth)
        {
            if (elem == null)
            {
                return;
            }

            XmlNode curr_node = elem;
            AssetNode last_node = null;
            Boolean first = true;

            for (; curr_node != null; curr_node = curr_node.NextSibling)
            {
                AssetNode node = null;

                if (curr_node.Name == Glob.Get().XmlAssetGroupTag)
                {
                    XmlAttributeCollection attrs = curr_node.Attributes;
                    string type = GetXmlAttributeValue(attrs, "Class");
                    string name = GetXmlAttributeValue(attrs, "Name");

                    // A missing Class attribute gives a null type, which matches no case and is
                    // skipped like an unknown class.
                    switch (type)
                    {
                        case "Root":
                            node = new RootNode(name, parent, depth); break;
                        case "Computer":
                            node = new ComputerNode(name, parent, depth); break;
                        case "Library":
                            node = new LibraryNode(name, parent, depth); break;
                        case "Folder":
                            node = new FolderNode(name, parent, depth); break;
                        case "Factory":
                            node = new FactoryNode(name, parent, depth); break;
                        case "Synth":
                            node = new SynthNode(name, parent, depth); break;
                        case "Bank":
                            node = new BankNode(name, parent, depth); break;
                        case "Grabber":
                            node = new GrabNode(name, parent, depth); break;
                        case "Device":
                            node = new DeviceNode(name, parent, depth); break;
                        case "Url":
                            node = new UrlNode(name, parent, depth); break;
                        case "InsertPoint":
                            node = new InsertPoint(name, parent, depth); break;
                        default:
                            // An unknown class is skipped, with its contents.
                            continue;
                    }
                    // InnerText joins all descendant text; for a Url group this is the address
                    // fetched below.
                    node.Content = curr_node.InnerText;
                    // Perm letters are read case-insensitively, one flag per letter; for example
                    // "mda" sets CanModify, CanDelete and CanAdd. O, P, Q and any other letter,
                    // including the "I" written for insert points, set nothing.
                    string perms = GetXmlAttributeValue(attrs, "Perm") ?? "";
                    perms = perms.ToUpper();
                    for (var j = 0; j < perms.Length; j++)
                    {
                        switch (perms[j])
                        {
                            case 'O':
                                continue;
                            case 'P':
                                continue;
                            case 'Q':
                                continue;
                            case 'M':
                                node.SetFlag(AssetNode.AssetPerm.CanModify);
                                continue;
                            case 'D':
                                node.SetFlag(AssetNode.AssetPerm.CanDelete);
                                continue;
                            case 'A':
                                node.SetFlag(AssetNode.AssetPerm.CanAdd);
                                continue;
                            case 'R':
                                node.SetFlag(AssetNode.AssetPerm.CanRemove);
                                continue;
                            case 'L':
                                node.SetFlag(AssetNode.AssetPerm.Locked);
                                continue;
                            case 'N':
                                node.SetFlag(AssetNode.AssetPerm.NoCopy);
                                continue;
                            default:
                                continue;
                        }
                    }

                    // Only the first node actually created claims parent's FirstChild, because
                    // skipped classes continue before this point; later nodes are chained through
                    // the previous node's Sibling.
                    if (first == true)
                    {
                        first = false;

                        if (parent != null)
                            parent.FirstChild = node;
                    }

                    if (last_node != null)
                    {
                        last_node.Sibling = node;
                    }
                    tree.Add(node);

                    // A Url group gets its patches from the fetched document, and its XML children
                    // are not walked.
                    if (node.Type == AssetType.Url)
                    {
                        AddWebAssetsToAssetSet(node, curr_node.InnerText);
                    }
                    else if (curr_node.HasChildNodes == true)
                    {
                        var children = curr_node.ChildNodes.OfType<XmlElement>();
                        if (children.Count<XmlElement>() > 0)
                        {
                            XmlNode child = children.First();
                            // The recursion starts at the first element child and then walks all
                            // of that child's siblings, so the group's patches land on node and
                            // child groups sit one level deeper.
                            AddXmlElementToAssetTree(ref tree, node, (XmlElement)child, depth + 1);
                        }
                    }
                    last_node = node;
                }
                // Asset elements belong to the group that contains them, which at this level is
                // parent.
                if (curr_node.Name == Glob.Get().XmlAssetTag)
                {
                    if (parent != null)
                    {
                        parent.AddPatch((XmlElement)curr_node);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the statics list and the assets list separately, each from the first asset-group
        /// element in its document with a null parent and depth 0, then splices the statics into
        /// the assets list at its InsertPoint. A document that was not loaded contributes an empty
        /// list.
        /// </summary>
        public List<AssetNode> CreateAssetTree()
        {
            List<AssetNode> static_tree = new List<AssetNode>();

            // first create the tree for the statics database and load in the statics
            if (_xml_statics_data != null)
            {
                XmlNode sroot_node = FindNode(null, Glob.Get().XmlAssetGroupTag, _xml_statics_data);
                AddXmlElementToAssetTree(ref static_tree, null, (XmlElement)sroot_node, 0);
            }

            // next make the tree
            List<AssetNode> tree = new List<AssetNode>();
            if (_xml_asset_data != null)
            {
                XmlNode aroot_node = FindNode(null, Glob.Get().XmlAssetGroupTag, _xml_asset_data);
                AddXmlElementToAssetTree(ref tree, null, (XmlElement)aroot_node, 0);
            }

            MergeStaticsWithAssetTree(tree, static_tree);
            return (tree);
        }
        private XmlAttribute CreateXmlAttrNV(ref XmlDataDocument doc, string name, string value)
        {
            XmlAttribute attr = doc.CreateAttribute(name);
            attr.Value = value;
            return attr;
        }
        /// <summary>
        /// StringPatch is set as InnerXml, so it is parsed as markup and must be a well-formed
        /// fragment, or an XmlException is thrown.
        /// </summary>
        private XmlElement AddPatchToXmlAssetSet(ref XmlDataDocument doc, Patch p)
        {
            XmlElement patch_xml = doc.CreateElement(Glob.Get().XmlAssetTag);
            patch_xml.Attributes.Append(CreateXmlAttrNV(ref doc, "Name", p.Name));
            patch_xml.Attributes.Append(CreateXmlAttrNV(ref doc, "Gen", p.GenIx.ToString()));
            patch_xml.Attributes.Append(CreateXmlAttrNV(ref doc, "Cat", p.CatIx.ToString()));
            patch_xml.InnerXml = p.StringPatch;
            return (patch_xml);
        }
        /// <summary>
        /// Writes one group element per visual tree item under parent, recursing through
        /// item.Items, so the saved structure follows the order shown in the UI rather than the
        /// flat list. Each item's Tag must hold the uint id of an AssetNode in bundle.
        /// </summary>
        public void AddAssetTreeToXml(ref XmlDataDocument doc, ref AssetCollection bundle, ItemCollection items, ref XmlElement parent)
        {
            foreach (var t_item in items)
            {
                var item = t_item as IconTreeViewItem;

                XmlElement group_xml = doc.CreateElement(Glob.Get().XmlAssetGroupTag);

                AssetNode asset = bundle.FindAssetNodeById((uint)item.Tag);
                string class_key;
                // A spliced-in static node is saved as a bare insert point named "insert", with
                // Perm "I" and no patches or children. The statics therefore stay out of the
                // session file and are spliced in again on the next load.
                if (asset.NodeIsInsert == true)
                {
                    InsertPoint ip = new InsertPoint();
                    class_key = ip.GetClassKeyword();
                }
                else
                {
                    class_key = asset.GetClassKeyword();
                }
                group_xml.Attributes.Append(CreateXmlAttrNV(ref doc, "Class", class_key));
                group_xml.Attributes.Append(CreateXmlAttrNV(ref doc, "Name", (asset.NodeIsInsert == true) ? "insert" : asset.Name));
                // Letters are written in the order A, M, R, D, L, N and are read back by
                // AddXmlElementToAssetTree; a GrabNode always gets R.
                string perm = "";
                if (asset.CanAddContents == true)
                    perm += "A";
                if (asset.CanModify == true)
                    perm += "M";
                if (asset.CanRemoveContents == true || asset is GrabNode)
                    perm += "R";
                if (asset.CanDelete == true)
                    perm += "D";
                if (asset.Locked == true)
                    perm += "L";
                if (asset.NoCopy == true)
                    perm += "N";
                if (asset.NodeIsInsert == true)
                    perm = "I";

                group_xml.Attributes.Append(CreateXmlAttrNV(ref doc, "Perm", perm));

                // A Url group saves only its Content, the address, so its patches are fetched
                // again on load rather than stored.
                if (asset.Type == AssetType.Url)
                {
                    group_xml.InnerText = asset.Content;
                }
                else
                {
                    if (asset.NodeIsInsert != true)
                    {
                        if (asset.Patches.Count > 0)
                        {
                            foreach (Patch p in asset.Patches)
                            {
                                XmlElement patch_xml = AddPatchToXmlAssetSet(ref doc, p);
                                group_xml.AppendChild(patch_xml);
                            }
                        }

                        if (item.Items.Count > 0)
                        {
                            AddAssetTreeToXml(ref doc, ref bundle, item.Items, ref group_xml);

                        }
                    }
                }
                parent.AppendChild(group_xml);
            }
        }

        /// <summary>
        /// Builds a new document with an APPLICATION_ASSET root (Version 1.2) that holds an
        /// APPLICATION_PREFS element and an ASSET_SETS element receiving the visual tree, then
        /// writes the document to filename.
        /// </summary>
        public void SaveAssetTreeToXml(ref AssetCollection tree, string filename)
        {
            XmlDataDocument doc = new XmlDataDocument();

            XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", null, "yes");

            XmlElement application_xml = doc.CreateElement("APPLICATION_ASSET");
            XmlAttribute version_xml = doc.CreateAttribute("Version");
            version_xml.Value = "1.2";
            application_xml.Attributes.Append(version_xml);

            // The new document is empty, so root is null and InsertBefore with a null reference
            // node appends the declaration; the root element is then appended after it.
            XmlElement root = doc.DocumentElement;
            doc.InsertBefore(dec, root);
            doc.AppendChild(application_xml);

            XmlElement prefs_xml = doc.CreateElement("APPLICATION_PREFS");
            XmlAttribute pref_name_xml = doc.CreateAttribute("Name");
            pref_name_xml.Value = "banana";
            prefs_xml.Attributes.Append(pref_name_xml);

            application_xml.AppendChild(prefs_xml);

            XmlElement lib_xml = doc.CreateElement("ASSET_SETS");

            // With an empty asset tree, ASSET_SETS is written empty.
            if (tree.AssetTree.Count > 0)
            {
                AddAssetTreeToXml(ref doc, ref tree, tree.VisualTree.Items, ref lib_xml);
            }

            application_xml.AppendChild(lib_xml);

            // FileMode.Create replaces any existing file of that name.
            using (FileStream fStream = new FileStream(filename, FileMode.Create))
            {
                if (fStream == null)
                {
                    throw (new Exception("Asset .nun file open failed"));
                }

                doc.Save(fStream);
            }
        }

        private string GetHtmlPageAsLine(string url)
        {
            string result = null;
            if (url.StartsWith("file://") == true)
            {
                result = GetUrlFileAsLine(url);
            }
            if (url.StartsWith("http://") == true)
            {
                result = GetUrlHttpAsLine(url);
            }
            return result;
        }

        /// <summary>
        /// Reads the file as ASCII text. Any failure is shown in a message box and an empty string
        /// is returned; the finally block closes the reader and the response whether or not reading
        /// succeeded.
        /// </summary>
        private string GetUrlFileAsLine(string url)
        {
            string webpage = "";
            System.Net.FileWebResponse response = null;
            StreamReader stream = null;

            try
            {
                System.Net.FileWebRequest request = (System.Net.FileWebRequest)(System.Net.FileWebRequest.Create(url));
                response = (System.Net.FileWebResponse)request.GetResponse();
                stream = new StreamReader(response.GetResponseStream(), Encoding.ASCII);
                webpage = stream.ReadToEnd();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "SingLibWin error", MessageBoxButton.OK);
            }
            finally
            {
                if (stream != null)
                    stream.Close();
                if (response != null)
                    response.Close();
            }
            return webpage;
        }

        /// <summary>
        /// Follows the same pattern as the file reader, over HTTP. Errors, including non-success
        /// status codes that GetResponse raises as exceptions, show a message and yield an empty
        /// string.
        /// </summary>
        private string GetUrlHttpAsLine(string url)
        {
            string webpage = "";
            System.Net.HttpWebResponse response = null;
            StreamReader stream = null;
            try
            {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)(System.Net.WebRequest.Create(url));
                response = (System.Net.HttpWebResponse)request.GetResponse();
                Stream receiveStream = response.GetResponseStream();
                stream = new StreamReader(receiveStream, Encoding.ASCII);
                webpage = stream.ReadToEnd();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "SingLibWin error", MessageBoxButton.OK);
            }
            finally
            {
                if (stream != null)
                    stream.Close();
                if (response != null)
                    response.Close();
            }
            return webpage;
        }

        public void LoadPreferences()
        {
        }

        /// <summary>
        /// Appends, in document order, the text of each genre element directly under the first
        /// genres element, then that of each category element under the first categories element.
        /// The lists are appended to, not cleared. Nothing is added when no statics file was loaded
        /// or a section is missing.
        /// </summary>
        public void LoadStaticData(List<CIndexedString> genres, List<CIndexedString> categories)
        {
            if (_xml_statics_data == null)
                return;

            XmlNode node = null;

            node = FindNode(null, Glob.Get().XmlStaticGenresTag, _xml_statics_data);
            if (node != null && node.HasChildNodes)
            {
                var children = node.ChildNodes.OfType<XmlElement>();
                foreach (XmlElement child in children)
                {
                    if (child.Name == Glob.Get().XmlGenTag)
                    {
                        genres.Add(new CIndexedString(child.InnerText));
                    }
                }
            }

            node = FindNode(null, Glob.Get().XmlStaticCategoriesTag, _xml_statics_data);
            if (node != null && node.HasChildNodes)
            {
                var children = node.ChildNodes.OfType<XmlElement>();
                foreach (XmlElement child in children)
                {
                    if (child.Name == Glob.Get().XmlCatTag)
                    {
                        categories.Add(new CIndexedString(child.InnerText));
                    }
                }
            }
        }

        /// <summary>
        /// Prints one line per node in list order; a level above zero also lists each node's patch
        /// names. A root's parent id prints as -1, from uint.MaxValue cast to int.
        /// </summary>
        public void DumpAssetTree(List<AssetNode> tree, int level)
        {
            if (tree == null)
                return;

            Console.WriteLine("\nAsset Tree\n----------\n");
            foreach (AssetNode node in tree)
            {
                Console.WriteLine("Node - Level:{0} - Name:{1} - ID:{2} - ParentId = {3} PCount = {4}", node.Depth, node.Name, node.Id, (int)(node.Parent == null ? uint.MaxValue : node.Parent.Id), node.Patches.Count);

                List<Patch> plist = node.Patches;

                if (level > 0)
                {
                    if (plist.Count > 0)
                    {
                        foreach (Patch p in plist)
                        {
                            Console.WriteLine("   asset: Name = {0}", p.Name);
                        }
                    }
                }
            }
        }
    }
}
