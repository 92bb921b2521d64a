using System;

using Codice.Client.Commands.Tree;
using Codice.CM.Common;

using PlasticFs.Writable.WkTree;

namespace PlasticFs.Writable.Tree
{
    /// <summary>
    /// Builds the tree of a new selector and carries the local changes of the current tree over to
    /// it: private nodes, checked-out items and items that the changes tree records as added or
    /// moved here are moved across as they are (same nodes, same ids, so their local content and
    /// virtual files stay theirs), in place of whatever the new tree holds under their names; an
    /// item recorded as deleted or moved away is taken out of the new tree where it was. A
    /// controlled directory that the new tree no longer has is kept only when it holds such local
    /// changes. The current tree is left as it was.
    /// </summary>
    internal static class MergeWorkspaceTree
    {
        internal static Node MergeNewSelectorTree(
            DateTime now,
            TreeContent newSelectorTree,
            Node oldTree,
            TreeChangedNode changesTree,
            IShowNotification showNotification)
        {
            Node newTree = CreateWorkspaceContentFromTreeContent.Create(
                now, newSelectorTree, showNotification);

            Merge(oldTree, newTree, changesTree);

            return newTree;
        }

        static void Merge(Node oldDir, Node newDir, TreeChangedNode chgDir)
        {
            if (chgDir != null)
                RemoveGoneItems(newDir, chgDir);

            foreach (Node oldChild in oldDir.GetChildrenCopy())
            {
                Node newChild = newDir.GetChildByName(oldChild.Name);
                Node.Controlled controlled = oldChild.ControlledInfo;
                TreeChangedNode chgChild = GetLiveChild(chgDir, oldChild.Name);

                if (controlled == null || controlled.IsCheckedOut ||
                    (chgChild != null && (chgChild.Added || chgChild.MovedDst)))
                {
                    if (newChild != null && oldChild.IsDirectory() && newChild.IsDirectory() &&
                        controlled != null)
                    {
                        // A checked-out directory keeps its checkout; what is below it is merged.
                        newChild.SetControlledInfo(
                            controlled.RepSpec, controlled.RevInfo, controlled.Xlink,
                            controlled.FsProtection, controlled.LocalInfo);
                        Merge(oldChild, newChild, chgChild);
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
                    Merge(oldChild, newChild, chgChild);
            }
        }

        /// <summary>
        /// The items deleted or moved away from this directory, where the new tree still has them.
        /// </summary>
        static void RemoveGoneItems(Node newDir, TreeChangedNode chgDir)
        {
            foreach (TreeChangedNode chgChild in chgDir.Children)
            {
                if (!chgChild.Deleted && chgChild.Status != TreeNodeStatus.MovedSrc)
                    continue;

                Node newChild = newDir.GetChildByName(chgChild.Name);

                if (newChild != null && newChild.IsControlled() &&
                    newChild.ControlledInfo.RevInfo.ItemId == chgChild.RevInfo.ItemId)
                    newDir.DeleteChild(newChild);
            }
        }

        static TreeChangedNode GetLiveChild(TreeChangedNode chgDir, string name)
        {
            return chgDir == null ? null : ChangesTreeOperations.GetLiveChild(chgDir, name);
        }

        static bool HasLocalChanges(Node dir)
        {
            return WalkTree.FindFirst(dir, node =>
                node != dir &&
                (node.ControlledInfo == null || node.ControlledInfo.IsCheckedOut)) != null;
        }
    }
}
