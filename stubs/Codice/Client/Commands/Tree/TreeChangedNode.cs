// Stand-in for the client library's tree of workspace changes: only the changed items and their
// parent directories, each with its status, revision and (for xlinks) the xlink.
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;

namespace Codice.Client.Commands.Tree
{
    public enum TreeNodeStatus
    {
        Normal,
        Added,
        Deleted,
        // The place an item was moved from, and the place it was moved to.
        MovedSrc,
        MovedDst,
    }

    public class TreeChangedNode
    {
        public string Name { get; set; }
        public RevisionInfo RevInfo { get; set; }
        public TreeNodeStatus Status { get; set; }
        public bool CheckedOut { get; set; }
        public int ItemFSProtection { get; set; }
        public ClientXlink Xlink { get; set; }
        public TreeChangedNode MoveReference { get; set; }
        public TreeChangedNode Parent { get; private set; }
        public List<TreeChangedNode> Children { get; } = new List<TreeChangedNode>();

        public ClientXlink ClientXLink { get { return Xlink; } }
        public bool Xlinked { get { return Xlink != null; } }
        // An xlink recorded only because changes lie below it, not changed itself.
        public bool IsCheckedInXlink { get { return Xlink != null && !CheckedOut; } }
        public bool HasChildren { get { return Children.Count > 0; } }
        public bool Added { get { return Status == TreeNodeStatus.Added; } }
        public bool Deleted { get { return Status == TreeNodeStatus.Deleted; } }
        public bool MovedDst { get { return Status == TreeNodeStatus.MovedDst; } }

        public TreeChangedNode(string name, RevisionInfo revInfo, TreeNodeStatus status)
        {
            Name = name;
            RevInfo = revInfo;
            Status = status;
        }

        public bool IsDirectory()
        {
            return Xlink != null || (RevInfo != null && RevInfo.Type == EnumRevisionType.enDirectory);
        }

        public TreeChangedNode GetMoveReference()
        {
            return MoveReference;
        }

        public void AddChild(TreeChangedNode child)
        {
            child.Parent = this;
            Children.Add(child);
        }

        public void RemoveChild(TreeChangedNode child)
        {
            if (Children.Remove(child))
                child.Parent = null;
        }

        public TreeChangedNode GetChildByName(string name)
        {
            foreach (TreeChangedNode child in Children)
            {
                if (PathHelper.IsSameName(child.Name, name))
                    return child;
            }
            return null;
        }

        // "/" for the root, "/a/b" below it.
        public string GetCmPath()
        {
            if (Parent == null)
                return "/";

            string parentPath = Parent.GetCmPath();
            return parentPath == "/" ? "/" + Name : parentPath + "/" + Name;
        }

        public override string ToString()
        {
            return GetCmPath() + " " + Status;
        }
    }

    public static class SetWorkspaceChangedNodeToNormal
    {
        public static void Set(TreeChangedNode node)
        {
            if (node.MoveReference != null && node.MoveReference.MoveReference == node)
                node.MoveReference.MoveReference = null;

            node.MoveReference = null;
            node.Status = TreeNodeStatus.Normal;
        }
    }

    public static class TreeWalker
    {
        // The changed node at a workspace-relative cm path ("/a/b"), or null if nothing changed
        // there.
        public static TreeChangedNode GetNodeForPath(string cmPath, TreeChangedNode root)
        {
            if (root == null || cmPath == null)
                return null;

            TreeChangedNode node = root;
            foreach (string name in cmPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                node = node.GetChildByName(name);
                if (node == null)
                    return null;
            }
            return node;
        }
    }

    public class FileLocalInfo
    {
        public DateTime ModificationTimeUtc { get; }
        public long Size { get; }
        public string Hash { get; }

        public FileLocalInfo(DateTime modificationTimeUtc, long size, string hash)
        {
            ModificationTimeUtc = modificationTimeUtc;
            Size = size;
            Hash = hash;
        }
    }
}
