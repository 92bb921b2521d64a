using System;

using Codice.CM.Common;

namespace PlasticFs.Writable.Tree
{
    /// <summary>
    /// Builds the tree of a new selector and carries the local changes of the current tree over to
    /// it: private nodes and checked-out items are moved across as they are (same nodes, same ids,
    /// so their local content and virtual files stay theirs), in place of whatever the new tree
    /// holds under their names. A controlled directory that the new tree no longer has is kept
    /// only when it holds such local changes. The current tree is left as it was.
    /// </summary>
    internal static class MergeWorkspaceTree
    {
        internal static Node MergeNewSelectorTree(
            DateTime now,
            TreeContent newSelectorTree,
            Node oldTree,
            IShowNotification showNotification)
        {
            Node newTree = CreateWorkspaceContentFromTreeContent.Create(
                now, newSelectorTree, showNotification);

            Merge(oldTree, newTree);

            return newTree;
        }

        static void Merge(Node oldDir, Node newDir)
        {
            foreach (Node oldChild in oldDir.GetChildrenCopy())
            {
                Node newChild = newDir.GetChildByName(oldChild.Name);
                Node.Controlled controlled = oldChild.ControlledInfo;

                if (controlled == null || controlled.IsCheckedOut)
                {
                    if (newChild != null && oldChild.IsDirectory() && newChild.IsDirectory() &&
                        controlled != null)
                    {
                        // A checked-out directory keeps its checkout; what is below it is merged.
                        newChild.SetControlledInfo(
                            controlled.RepSpec, controlled.RevInfo, controlled.Xlink,
                            controlled.FsProtection, controlled.LocalInfo);
                        Merge(oldChild, newChild);
                        continue;
                    }

                    newDir.AddChild(oldChild, oldChild.Name);
                    continue;
                }

                if (newChild == null)
                {
                    if (oldChild.IsDirectory() && HasLocalChanges(oldChild))
                        newDir.AddChild(oldChild, oldChild.Name);

                    continue;
                }

                if (oldChild.IsDirectory() && newChild.IsDirectory())
                    Merge(oldChild, newChild);
            }
        }

        static bool HasLocalChanges(Node dir)
        {
            return WalkTree.FindFirst(dir, node =>
                node != dir &&
                (node.ControlledInfo == null || node.ControlledInfo.IsCheckedOut)) != null;
        }
    }
}
