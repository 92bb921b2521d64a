/*
 * Queries over the in-memory workspace node tree. They locate nodes by native client path or by
 * slash-separated repository path, run breadth-first searches with a predicate or a path filter,
 * and walk one path from the root to collect the nodes, private nodes or xlink mount points along
 * it. They also total per-file statuses and sizes. Path-based methods split the path into names
 * and descend with GetChildByName one level at a time. NodeWithPath carries the path built during
 * a walk, and TreeSizes and FileStatus hold the report results.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Virtual;

namespace PlasticFs.Writable.Tree
{
    internal static class WalkTree
    {
        /// <summary>
        /// Splits on the platform directory separator and drops empty segments, so a leading or
        /// doubled separator is ignored and an empty path returns the root itself.
        /// </summary>
        internal static Node Find(Node root, string path)
        {
            return FindInPathHierarchy(root, ClientPathToPathHierarchy(path));
        }

        /// <summary>
        /// When a reparse point sits above the target, null is returned and mustReparse is true; a
        /// missing name gives null with mustReparse false.
        /// </summary>
        internal static Node Find(Node root, string path, out bool mustReparse)
        {
            return FindInPathHierarchy(root, ClientPathToPathHierarchy(path), out mustReparse);
        }

        /// <summary>
        /// Splits on '/' on every platform, so "/a/b" becomes ["a","b"].
        /// </summary>
        internal static Node FindByCmPath(Node root, string cmPath)
        {
            return FindInPathHierarchy(root, CmPathToPathHierarchy(cmPath));
        }

        /// <summary>
        /// Breadth-first, so the first match is the shallowest one, and among equals the earliest
        /// in child order; null when root is null or nothing matches.
        /// </summary>
        internal static Node FindFirst(Node root, Func<Node, bool> condition)
        {
            if (root == null)
            {
                return null;
            }

            Queue<Node> queue = new Queue<Node>();
            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                Node node = queue.Dequeue();

                if (condition(node))
                {
                    return node;
                }

                // Leaves are skipped so their children list is not copied.
                if (node.GetChildrenCount() == 0)
                {
                    continue;
                }

                foreach (Node child in node.GetChildrenCopy())
                {
                    queue.Enqueue(child);
                }
            }

            return null;
        }

        /// <summary>
        /// Same level order as FindFirst, so results come out shallowest first. A null root gives
        /// null, but no matches give an empty list.
        /// </summary>
        internal static List<Node> FindAll(Node root, Func<Node, bool> condition)
        {
            if (root == null)
            {
                return null;
            }

            List<Node> result = new List<Node>();

            Queue<Node> queue = new Queue<Node>();
            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                Node node = queue.Dequeue();

                if (condition(node))
                {
                    result.Add(node);
                }

                if (node.GetChildrenCount() == 0)
                {
                    continue;
                }

                foreach (Node child in node.GetChildrenCopy())
                {
                    queue.Enqueue(child);
                }
            }

            return result;
        }

        /// <summary>
        /// Paths are built relative to the root and start with "/", e.g. "/src/a.cs", and each
        /// file's path is checked with PathMatcher.Match. The root itself is never tested. Private
        /// nodes and everything under them are skipped, and directories are descended but never
        /// added.
        /// </summary>
        internal static List<Node> FindControlledFilesMatches(
            Node root,
            Filter filter)
        {
            List<Node> result = new List<Node>();

            if (root == null ||
                !root.IsControlled() ||
                root.GetChildrenCount() == 0)
            {
                return result;
            }

            Queue<NodeWithPath> queue = new Queue<NodeWithPath>();
            queue.Enqueue(new NodeWithPath(root, string.Empty));

            while (queue.Count > 0)
            {
                NodeWithPath current = queue.Dequeue();

                foreach (Node child in current.Node.GetChildrenCopy())
                {
                    if (!child.IsControlled())
                    {
                        continue;
                    }

                    if (child.IsDirectory())
                    {
                        // Empty directories are not queued since they hold no files to match.
                        if (child.GetChildrenCount() != 0)
                        {
                            queue.Enqueue(new NodeWithPath(
                                child, current.Path + "/" + child.Name));
                        }

                        continue;
                    }

                    if (!PathMatcher.Match(filter, current.Path + "/" + child.Name))
                    {
                        continue;
                    }

                    result.Add(child);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the mount of the deepest xlink on the path, including one at the final segment,
        /// or the workspace root mount when none is met. Null when root is null or a name is
        /// missing. Each xlink's mount id combines its GUID with the enclosing mount's id, so
        /// nested xlinks chain. The out list gets only xlink nodes strictly above the final
        /// segment.
        /// </summary>
        internal static MountPointWithPath GetMountPointWithPath(
            Node root,
            string cmPath,
            out List<NodeWithPath> parentXlinksNodesWithPath)
        {
            parentXlinksNodesWithPath = new List<NodeWithPath>();
            if (root == null)
            {
                return null;
            }

            string[] pathHierarchy = CmPathToPathHierarchy(cmPath);

            Node node = root;

            MountPointWithPath currentMountPath =
                MountPointWithPath.BuildWorkspaceRootMountPoint(
                    root.ControlledInfo.RepSpec);

            string currentPath = string.Empty;

            for (int i = 0; i < pathHierarchy.Length; i++)
            {
                node = node.GetChildByName(pathHierarchy[i]);

                if (node == null)
                {
                    return null;
                }

                currentPath += "/" + pathHierarchy[i];

                Node.Controlled controlledInfo = node.ControlledInfo;

                // A node without controlled info cannot be an xlink, so the walk just keeps
                // descending.
                if (controlledInfo == null)
                {
                    continue;
                }

                ClientXlink xlink = controlledInfo.Xlink;

                if (xlink == null)
                {
                    continue;
                }

                currentMountPath = new MountPointWithPath(
                    MountPointId.BuildForXlink(xlink.GUID, currentMountPath.Mount.Id),
                    xlink.RepSpec,
                    currentPath);

                // For "/a/x" with an xlink at x, that mount is returned at once and x is not added
                // to the out list; for "/a/x/b" the x node is added and the loop still returns x's
                // mount.
                if (i + 1 == pathHierarchy.Length)
                {
                    return currentMountPath;
                }

                parentXlinksNodesWithPath.Add(new NodeWithPath(node, currentPath));
            }

            return currentMountPath;
        }

        /// <summary>
        /// Returns the root plus one node per name, top first: "/a/b" gives [root, a, b]. An empty
        /// path gives [root], and a missing name gives null rather than a partial list.
        /// </summary>
        internal static List<Node> GetNodesFromTopToBottom(
            Node root, string cmPath)
        {
            if (root == null)
            {
                return null;
            }

            string[] pathHierarchy = CmPathToPathHierarchy(cmPath);

            Node node = root;

            List<Node> pathNodes = new List<Node>();
            pathNodes.Add(node);

            for (int i = 0; i < pathHierarchy.Length; i++)
            {
                node = node.GetChildByName(pathHierarchy[i]);

                if (node == null)
                {
                    return null;
                }

                pathNodes.Add(node);
            }

            return pathNodes;
        }

        /// <summary>
        /// Keeps only uncontrolled nodes along the path, each with its path; the root itself is not
        /// examined, and a missing name gives null.
        /// </summary>
        internal static List<NodeWithPath> GetPrivateNodesFromTopToBottom(
            Node root, string cmPath)
        {
            if (root == null)
            {
                return null;
            }

            Node node = root;

            string currentPath = "/";

            List<NodeWithPath> privateNodesWithPath = new List<NodeWithPath>();

            string[] pathHierarchy = CmPathToPathHierarchy(cmPath);

            for (int i = 0; i < pathHierarchy.Length; i++)
            {
                node = node.GetChildByName(pathHierarchy[i]);

                if (node == null)
                {
                    return null;
                }

                // currentPath starts at "/" and gets a trailing "/" only after use, so the stored
                // paths are "/a", then "/a/b", with no trailing slash.
                currentPath += pathHierarchy[i];

                if (!node.IsControlled())
                {
                    privateNodesWithPath.Add(new NodeWithPath(node, currentPath));
                }

                currentPath += "/";
            }

            return privateNodesWithPath;
        }

        /// <summary>
        /// Lists mount points from the workspace root mount down to the xlink whose GUID equals the
        /// given mount's id, excluding that one. A missing name returns what was collected so far
        /// instead of null. The first element is always the root mount.
        /// </summary>
        internal static List<MountPointWithPath> GetParentMountPointsFromRootToBottom(
            Node root, MountPointWithPath mountPointWithPath)
        {
            if (root == null)
            {
                return null;
            }

            string[] pathHierarchy = CmPathToPathHierarchy(mountPointWithPath.MountPath);
            List<MountPointWithPath> parentXlinks = new List<MountPointWithPath>();

            Node node = root;

            MountPointWithPath currentMountPath =
                MountPointWithPath.BuildWorkspaceRootMountPoint(
                    root.ControlledInfo.RepSpec);

            string currentPath = string.Empty;
            parentXlinks.Add(currentMountPath);

            for (int i = 0; i < pathHierarchy.Length; i++)
            {
                node = node.GetChildByName(pathHierarchy[i]);

                if (node == null)
                {
                    return parentXlinks;
                }

                currentPath += "/" + pathHierarchy[i];

                Node.Controlled controlledInfo = node.ControlledInfo;

                if (controlledInfo == null)
                {
                    continue;
                }

                ClientXlink xlink = controlledInfo.Xlink;

                if (xlink == null)
                {
                    continue;
                }

                // Target reached: its own mount is not appended.
                if (xlink.GUID == mountPointWithPath.Id.Id)
                {
                    return parentXlinks;
                }

                currentMountPath = new MountPointWithPath(
                    MountPointId.BuildForXlink(xlink.GUID, currentMountPath.Mount.Id),
                    xlink.RepSpec,
                    currentPath);

                parentXlinks.Add(currentMountPath);
            }

            return parentXlinks;
        }

        /// <summary>
        /// Null when the node is missing, uncontrolled or not an xlink.
        /// </summary>
        internal static ClientXlink GetClientXlink(Node root, MountPointWithPath mountPointWithPath)
        {
            Node node = FindByCmPath(root, mountPointWithPath.MountPath);

            if (node == null)
            {
                return null;
            }

            Node.Controlled controlledInfo = node.ControlledInfo;

            return controlledInfo == null ? null : controlledInfo.Xlink;
        }

        /// <summary>
        /// Builds a FileStatus for every file under root, except virtual files and everything
        /// inside the workspace config directory. The walk is depth-first with an explicit stack.
        /// Paths use the native separator and start from it, e.g. "/src/a.cs" on Unix.
        /// </summary>
        internal static List<FileStatus> GetFileStatuses(
            Node root,
            VirtualFiles virtualFiles,
            FileCache fileCache)
        {
            List<FileStatus> result = new List<FileStatus>();

            if (root == null || root.GetChildrenCount() == 0)
            {
                return result;
            }

            string wkConfigDir = ClientConfig.Get().GetWkConfigDir();
            Node configDir = root.GetChildByName(wkConfigDir);
            // Without a config directory the root's own id is used, so the comparison below needs
            // no null check.
            uint configDirNodeId = configDir != null ?
                configDir.GetNodeId() :
                root.GetNodeId();
            string rootPath = Path.DirectorySeparatorChar.ToString();

            Stack<NodeWithPath> stack = new Stack<NodeWithPath>();
            stack.Push(new NodeWithPath(root, rootPath));

            while (stack.Count > 0)
            {
                NodeWithPath current = stack.Pop();
                Node node = current.Node;
                string nodePath = current.Path;
                List<Node> children = node.GetChildrenCopy();

                // Children [A, B] push A then B here; enumerating this stack yields B then A,
                // which pushes A last onto the main stack, so directories are visited in child
                // order.
                Stack<Node> dirsWithChildren = new Stack<Node>();

                foreach (Node child in children)
                {
                    if (child.IsDirectory())
                    {
                        // Empty directories are skipped since they have no files, and the config
                        // directory is pruned with its whole subtree.
                        if ((child.GetChildrenCount() > 0) &&
                            (child.GetNodeId() != configDirNodeId))
                        {
                            dirsWithChildren.Push(child);
                        }

                        continue;
                    }

                    if (virtualFiles.Contains(child.GetNodeId()))
                    {
                        continue;
                    }

                    string childPath = Path.Combine(nodePath, child.Name);
                    result.Add(FileStatus.BuildFileStatus(child, childPath, fileCache));
                }

                foreach (Node dirWithChildren in dirsWithChildren)
                {
                    string dirWithChildrenPath = Path.Combine(
                        nodePath, dirWithChildren.Name);
                    stack.Push(new NodeWithPath(dirWithChildren, dirWithChildrenPath));
                }
            }

            return result;
        }

        /// <summary>
        /// Breadth-first sum over every node, root and directories included. A node found in
        /// virtualFiles is skipped with its whole subtree, since its children are never queued. A
        /// null root gives all-zero totals.
        /// </summary>
        internal static TreeSizes GetTotalSizes(
            Node root, VirtualFiles virtualFiles, FileCache fileCache)
        {
            if (root == null)
            {
                return new TreeSizes();
            }

            TreeSizes result = new TreeSizes();

            Queue<Node> queue = new Queue<Node>();
            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                Node node = queue.Dequeue();

                if (virtualFiles.Contains(node.GetNodeId()))
                {
                    continue;
                }

                TreeSizes.AddNodeSize(node, fileCache, ref result);

                if (node.GetChildrenCount() == 0)
                {
                    continue;
                }

                foreach (Node child in node.GetChildrenCopy())
                {
                    queue.Enqueue(child);
                }
            }

            return result;
        }

        static Node FindInPathHierarchy(Node root, string[] pathHierarchy)
        {
            return FindInPathHierarchy(root, pathHierarchy, out bool mustReparse);
        }

        /// <summary>
        /// The reparse check runs on each node before descending from it, so a reparse point at the
        /// root or any intermediate level stops the walk. One at the final segment is returned
        /// normally with mustReparse false. An empty hierarchy returns root as given.
        /// </summary>
        static Node FindInPathHierarchy(
            Node root, string[] pathHierarchy, out bool mustReparse)
        {
            mustReparse = false;

            Node node = root;

            for (int i = 0; i < pathHierarchy.Length; i++)
            {
                if (node == null)
                {
                    return null;
                }

                if (node.IsReparsePoint())
                {
                    mustReparse = true;
                    return null;
                }

                node = node.GetChildByName(pathHierarchy[i]);
            }

            return node;
        }

        static string[] CmPathToPathHierarchy(string cmPath)
        {
            return cmPath.Split(
                CM_SEPARATOR,
                StringSplitOptions.RemoveEmptyEntries);
        }

        static string[] ClientPathToPathHierarchy(string clientPath)
        {
            return clientPath.Split(
                PATH_SEPARATOR,
                StringSplitOptions.RemoveEmptyEntries);
        }

        static readonly char[] PATH_SEPARATOR = new[] { Path.DirectorySeparatorChar };
        static readonly char[] CM_SEPARATOR = new[] { '/' };

        /// <summary>
        /// Path format depends on the walk that built it: repository-style in some methods and
        /// native-separator in GetFileStatuses.
        /// </summary>
        internal struct NodeWithPath
        {
            internal readonly Node Node;
            internal readonly string Path;

            internal NodeWithPath(Node node, string path)
            {
                Node = node;
                Path = path;
            }
        }

        /// <summary>
        /// TotalTreeSize sums revision sizes of controlled nodes, and TotalCachedSize counts those
        /// whose revision is in the file cache. TotalPrivateSize sums local file sizes of private
        /// nodes and checked-out controlled nodes.
        /// </summary>
        internal struct TreeSizes
        {
            internal long TotalTreeSize;
            internal long TotalCachedSize;
            internal ulong TotalPrivateSize;

            /// <summary>
            /// A checked-out node counts twice: its revision size goes to the tree total and its
            /// local file size to the private total.
            /// </summary>
            internal static void AddNodeSize(
                Node node, FileCache fileCache, ref TreeSizes treeSizes)
            {
                if (!node.IsControlled())
                {
                    treeSizes.TotalPrivateSize += node.GetFileInfo().FileSize;
                    return;
                }

                Node.Controlled controlledInfo = node.ControlledInfo;

                treeSizes.TotalTreeSize += controlledInfo.RevInfo.Size;

                if (fileCache.Contains(
                    controlledInfo.RepSpec.Server,
                    controlledInfo.RevInfo.RepId,
                    controlledInfo.RevInfo.Id))
                {
                    treeSizes.TotalCachedSize += controlledInfo.RevInfo.Size;
                }

                if (!controlledInfo.IsCheckedOut)
                {
                    return;
                }

                treeSizes.TotalPrivateSize += node.GetFileInfo().FileSize;
            }
        }

        internal struct FileStatus
        {
            internal readonly string Path;
            internal readonly string Extension;
            internal readonly ulong Size;
            internal readonly ContentKinds ContentKind;
            internal readonly bool IsControlled;

            internal static FileStatus BuildFileStatus(
                Node node, string path, FileCache fileCache)
            {
                // An index below 1 means no dot or only a leading dot: ".gitignore" and "a" give
                // "", "a.tar.gz" gives "gz", and "a." gives "".
                int extensionIndex = node.Name.LastIndexOf('.');
                string extension = extensionIndex < 1 ?
                    string.Empty :
                    node.Name.Substring(extensionIndex + 1);

                Node.Controlled controlledInfo = node.ControlledInfo;

                // Private and checked-out files stay Local; otherwise the file is Shared when its
                // revision is in the cache, Virtual when not.
                ContentKinds contentKind = ContentKinds.Local;
                if (controlledInfo != null && !controlledInfo.IsCheckedOut)
                {
                    contentKind = fileCache.Contains(
                        controlledInfo.RepSpec.Server,
                        controlledInfo.RevInfo.RepId,
                        controlledInfo.RevInfo.Id) ?
                            ContentKinds.Shared : ContentKinds.Virtual;
                }

                // The size always comes from the node's local file info, whatever the content
                // kind.
                ulong size = node.GetFileInfo().FileSize;

                return new FileStatus(
                    path,
                    extension,
                    size,
                    contentKind,
                    controlledInfo != null);
            }

            FileStatus(
                string path,
                string extension,
                ulong size,
                ContentKinds contentKind,
                bool bIsControlled)
            {
                Path = path;
                Extension = extension;
                Size = size;
                ContentKind = contentKind;
                IsControlled = bIsControlled;
            }

            internal enum ContentKinds
            {
                Local,
                Shared,
                Virtual
            }
        }
    }
}
