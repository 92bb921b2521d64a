using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.WorkspaceServer.Tree;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.WkTree
{
    /// <summary>
    /// Records pending changes in the workspace's changes tree, which holds only changed items and
    /// the directories above them. Each operation is recorded before the node tree changes, so the
    /// revision of a path is read from the node tree. Paths are cm paths ("/a/b"). Callers hold
    /// the workspace write lock; every change bumps the workspace version so it gets saved.
    /// </summary>
    internal class ChangesTreeOperations
    {
        internal ChangesTreeOperations(WorkspaceContent workspaceContent)
        {
            mWorkspaceContent = workspaceContent;
        }

        internal TreeChangedNode FindChangedOnPath(string cmPath)
        {
            lock (mLock)
            {
                return FindLive(mWorkspaceContent.GetChangesTree(), SplitPath(cmPath));
            }
        }

        internal void Checkout(string cmPath)
        {
            lock (mLock)
            {
                GetOrCreate(cmPath).CheckedOut = true;
                mWorkspaceContent.IncreaseVersion();
            }
        }

        /// <summary>
        /// Adds the chain of items under cmPath's parent, each marked as added.
        /// </summary>
        internal void Add(string cmPath, AddInfo addInfo)
        {
            lock (mLock)
            {
                string[] path = SplitPath(cmPath);
                TreeChangedNode parent = GetOrCreate(path, path.Length - 1);

                AddChain(parent, addInfo);
                mWorkspaceContent.IncreaseVersion();
            }
        }

        /// <summary>
        /// An added item just goes away; a moved one is deleted at the place it came from; anything
        /// else is marked deleted, dropping the changes below it except moves out of it.
        /// </summary>
        internal void Delete(string cmPath)
        {
            lock (mLock)
            {
                TreeChangedNode node = GetOrCreate(cmPath);

                ForgetChildren(node);

                if (node.Status == TreeNodeStatus.Added ||
                    node.Status == TreeNodeStatus.MovedDst)
                {
                    if (node.Status == TreeNodeStatus.MovedDst)
                        DeleteMoveSource(node);

                    TreeChangedNode parent = node.Parent;
                    parent.RemoveChild(node);
                    RemoveIfUnchanged(parent);
                }
                else
                {
                    node.Status = TreeNodeStatus.Deleted;
                    node.CheckedOut = false;
                }

                mWorkspaceContent.IncreaseVersion();
            }
        }

        /// <summary>
        /// The source stays as a moved-from entry linked to the new moved-to entry, which takes the
        /// source's pending changes below it. Moving an item back where it came from undoes the
        /// move; an added item is simply relocated.
        /// </summary>
        internal void Move(string srcCmPath, string dstCmPath)
        {
            lock (mLock)
            {
                string[] dstPath = SplitPath(dstCmPath);
                string dstName = dstPath[dstPath.Length - 1];

                TreeChangedNode src = GetOrCreate(srcCmPath);
                TreeChangedNode dstParent = GetOrCreate(dstPath, dstPath.Length - 1);

                if (src.Status == TreeNodeStatus.Added)
                {
                    Relocate(src, dstParent, dstName);
                }
                else if (src.Status == TreeNodeStatus.MovedDst)
                {
                    TreeChangedNode origin = src.GetMoveReference();

                    if (origin.Parent == dstParent && PathHelper.IsSameName(origin.Name, dstName))
                    {
                        // Back where it came from: the moved-from entry goes and the item is
                        // recorded under its own name again.
                        dstParent.RemoveChild(origin);
                        SetWorkspaceChangedNodeToNormal.Set(src);
                    }

                    Relocate(src, dstParent, dstName);
                }
                else
                {
                    TreeChangedNode dst = new TreeChangedNode(
                        dstName, src.RevInfo, TreeNodeStatus.MovedDst);
                    dst.CheckedOut = src.CheckedOut;
                    dst.ItemFSProtection = src.ItemFSProtection;
                    dst.Xlink = src.Xlink;

                    foreach (TreeChangedNode child in new List<TreeChangedNode>(src.Children))
                    {
                        src.RemoveChild(child);
                        dst.AddChild(child);
                    }

                    src.Status = TreeNodeStatus.MovedSrc;
                    src.CheckedOut = false;
                    src.MoveReference = dst;
                    dst.MoveReference = src;

                    dstParent.AddChild(dst);
                }

                RemoveIfUnchanged(src);
                mWorkspaceContent.IncreaseVersion();
            }
        }

        /// <summary>
        /// A revision whose type is to be taken from the workspace gets the added item's kind.
        /// </summary>
        void AddChain(TreeChangedNode parent, AddInfo addInfo)
        {
            if (addInfo.RevInfo.Type == EnumRevisionType.FromWorkspace)
            {
                addInfo.RevInfo.Type = addInfo.ItemType == EnumItemType.Directory ?
                    EnumRevisionType.enDirectory : EnumRevisionType.enBinary;
            }

            TreeChangedNode node = new TreeChangedNode(
                addInfo.Name, addInfo.RevInfo, TreeNodeStatus.Added);
            node.ItemFSProtection = addInfo.FsProtection;

            parent.AddChild(node);

            foreach (AddInfo child in addInfo.Children)
                AddChain(node, child);
        }

        /// <summary>
        /// Drops what was pending below a node that is going away. A move out of it is kept, and a
        /// move into it becomes a delete at the place the item came from.
        /// </summary>
        void ForgetChildren(TreeChangedNode node)
        {
            foreach (TreeChangedNode child in new List<TreeChangedNode>(node.Children))
            {
                ForgetChildren(child);

                if (child.Status == TreeNodeStatus.MovedSrc || child.HasChildren)
                    continue;

                if (child.Status == TreeNodeStatus.MovedDst)
                    DeleteMoveSource(child);

                node.RemoveChild(child);
            }
        }

        static void DeleteMoveSource(TreeChangedNode movedDst)
        {
            TreeChangedNode origin = movedDst.GetMoveReference();

            origin.MoveReference = null;
            movedDst.MoveReference = null;
            origin.Status = TreeNodeStatus.Deleted;
        }

        static void Relocate(TreeChangedNode node, TreeChangedNode newParent, string newName)
        {
            TreeChangedNode oldParent = node.Parent;
            oldParent.RemoveChild(node);

            node.Name = newName;
            newParent.AddChild(node);

            RemoveIfUnchanged(oldParent);
        }

        /// <summary>
        /// A directory kept only to hold changes below it goes when it holds none any more.
        /// </summary>
        static void RemoveIfUnchanged(TreeChangedNode node)
        {
            while (node != null && node.Parent != null &&
                   node.Status == TreeNodeStatus.Normal && !node.CheckedOut && !node.HasChildren)
            {
                TreeChangedNode parent = node.Parent;
                parent.RemoveChild(node);
                node = parent;
            }
        }

        TreeChangedNode GetOrCreate(string cmPath)
        {
            string[] path = SplitPath(cmPath);
            return GetOrCreate(path, path.Length);
        }

        /// <summary>
        /// The changed node at the first count names of path, created with the directories above
        /// it when missing, from the items at those paths in the node tree.
        /// </summary>
        TreeChangedNode GetOrCreate(string[] path, int count)
        {
            Node treeNode = mWorkspaceContent.GetTree();
            TreeChangedNode node = mWorkspaceContent.GetChangesTree();

            if (node == null)
            {
                node = BuildChangedNode(string.Empty, treeNode);
                mWorkspaceContent.InitializeChangesTree(node);
            }

            for (int i = 0; i < count; i++)
            {
                treeNode = treeNode == null ? null : treeNode.GetChildByName(path[i]);

                TreeChangedNode child = GetLiveChild(node, path[i]);

                if (child == null)
                {
                    child = BuildChangedNode(path[i], treeNode);
                    node.AddChild(child);
                }

                node = child;
            }

            return node;
        }

        static TreeChangedNode BuildChangedNode(string name, Node treeNode)
        {
            Node.Controlled controlled = treeNode == null ? null : treeNode.ControlledInfo;

            if (controlled == null)
            {
                return new TreeChangedNode(
                    name,
                    new RevisionInfo { Type = EnumRevisionType.enDirectory },
                    TreeNodeStatus.Normal);
            }

            TreeChangedNode result = new TreeChangedNode(
                name, controlled.RevInfo, TreeNodeStatus.Normal);
            result.ItemFSProtection = controlled.FsProtection;
            result.Xlink = controlled.Xlink;
            return result;
        }

        static TreeChangedNode FindLive(TreeChangedNode root, string[] path)
        {
            TreeChangedNode node = root;

            for (int i = 0; node != null && i < path.Length; i++)
                node = GetLiveChild(node, path[i]);

            return node;
        }

        /// <summary>
        /// A name may also be held by deleted or moved-from entries; only the item now there
        /// counts.
        /// </summary>
        internal static TreeChangedNode GetLiveChild(TreeChangedNode node, string name)
        {
            foreach (TreeChangedNode child in node.Children)
            {
                if (child.Status == TreeNodeStatus.Deleted || child.Status == TreeNodeStatus.MovedSrc)
                    continue;

                if (PathHelper.IsSameName(child.Name, name))
                    return child;
            }

            return null;
        }

        static string[] SplitPath(string cmPath)
        {
            return cmPath.Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        readonly object mLock = new object();
        readonly WorkspaceContent mWorkspaceContent;
    }
}
