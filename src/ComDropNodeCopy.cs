/*
 * Copies a dragged folder or bank subtree, with its patches, under a target node as one undoable
 * command. Execute calls CopyTree, which rebuilds the subtree node by node through the dataset on
 * the GUI thread, and keeps the new root so Undo can detach it. Redo runs Execute again and so
 * builds a fresh copy each time.
 */
using System;
using System.Windows;
using System.Collections.Generic;

namespace WinLibrarian
{
    public class ComDropNodeCopy : UndoableCommand
    {
        AssetNode _DropNode;
        AssetNode _TargetNode;

        AssetNode _CopiedNode;

        AssetCollection _Dataset;

        static string _text = "drop folder/bank onto folder";
        public override string Text
        {
            get { return _text; }
        }

        // CONSTRUCTOR
        //------------------------------------------------------------
        public ComDropNodeCopy(
            ref AssetNode node, ref AssetCollection dataset, ref AssetNode targetNode
        )
        {
            _Dataset = dataset;
            _DropNode = node;
            _TargetNode = targetNode;
        }

        /// <summary>
        /// Returns the new copy of src under parent, or null when the dataset creates no node, in
        /// which case patches and children are skipped. Off the GUI thread it calls itself again
        /// through a blocking Dispatcher.Invoke, so all tree-view work happens on the GUI thread.
        /// </summary>
        AssetNode CopyTree(AssetNode src, AssetNode parent)
        {
            AssetNode retVal = null;
            if (!App.OnGUIThread())
            {
                Func<AssetNode> fun = () => { return CopyTree(src, parent); };
                retVal = (AssetNode)Application.Current.Dispatcher.Invoke(fun);
            }
            else
            {
                // For the root call the parent is the drop target; for recursive calls it is the
                // node just created.
                IconTreeViewItem tvi = _Dataset.FindTreeViewItemByTag(parent.Id);
                retVal = _Dataset.CreateNewAssetNodeIn(src.Name, src.Type, tvi);
                if (retVal != null)
                {
                    // Duplicate any patches in node 
                    if (src.Patches.Count > 0)
                    {
                        List<Patch> patches = AssetNode.ClonePatchList(src);
                        foreach (Patch pp in patches)
                        {
                            retVal.AddPatch(pp);
                        }
                    }

                    // Children are copied depth first, in sibling order, each under the node just
                    // created.
                    for (AssetNode child = src.FirstChild; child != null; child = child.Sibling)
                    {
                        CopyTree(child, retVal);
                    }
                }
            }
            return retVal;
        }


        // EXECUTE
        //------------------------------------------------------------
        public override void Execute()
        {
            // execute in GUI thread
            _CopiedNode = CopyTree(_DropNode, _TargetNode);
        }

        public override void Undo()
        {
            // The copied node is not connected in the tree until redo or execute is done
            _Dataset.DetachAssetNode(_CopiedNode);
        }

        public override void Redo()
        {
            Execute();
        }
    }
}
