/*
 * Translates tree differences, or plain lists of changed, removed and added paths, into calls on
 * an IMarkFilesAsDirtyOperations sink, then flushes it. Update groups differences by mount point
 * and builds an item-id index of the old tree for each mount. It then handles each difference by
 * status: added and changed paths are looked up by path in the new tree, and deleted and moved
 * items are taken from the old-tree index. Deleted and moved directories are expanded recursively,
 * so each controlled descendant is reported before the directory itself. Every path is converted
 * from repository form to a local relative path before it reaches the sink.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

using PlasticFs.Writable.Tree;

using Path = System.IO.Path;

namespace PlasticFs.Writable
{
    public static class MarkFilesAsDirty
    {
        /// <summary>
        /// The sink is flushed once, after every mount has been processed; an exception thrown
        /// earlier, for example a missing item id in an index, skips the flush.
        /// </summary>
        internal static void Update(
            Node oldTree,
            Node newTree,
            List<ClientDiff> differences,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            // mounts keeps first-seen order, so a parent mount is handled before its xlinks only
            // if the differences list names it first; otherwise, or when the parent mount has no
            // differences, the xlink node is found in oldTree by the mount's path.
            List<MountPointWithPath> mounts = new List<MountPointWithPath>();
            // Maps each mount id to its differences in input order; it holds exactly the ids in
            // mounts, because both are filled together by ClassifyDiffsByMountPoint.
            Dictionary<MountPointId, List<Difference>> diffsIndexedByMount =
                 new Dictionary<MountPointId, List<Difference>>();

            ClassifyDiffsByMountPoint(
                differences, mounts, diffsIndexedByMount);

            // Filled while indexing each mount with the xlink nodes found in it, keyed by the id
            // the xlinked mount will carry; Add throws if two mounts yield the same xlink mount
            // id.
            Dictionary<MountPointId, Node> mountPointToItsMountNode =
                 new Dictionary<MountPointId, Node>();

            foreach (MountPointWithPath mount in mounts)
            {
                // The root mount indexes the whole old tree; an xlinked mount indexes the subtree
                // under the xlink node found while indexing its parent mount, or at its path.
                MountNodesIndexedByItemId.Index mountIndex =
                    MountNodesIndexedByItemId.Build(
                        mount.IsRoot ? oldTree :
                            mountPointToItsMountNode.TryGetValue(mount.Id, out Node mountNode) ?
                                mountNode : FindNode(oldTree, mount.MountPath));

                // Records every xlink of this mount so that a later xlinked mount can start its
                // index from that node instead of a path search in oldTree.
                foreach (var entry in mountIndex.Xlinks)
                {
                    mountPointToItsMountNode.Add(
                        MountPointId.BuildForXlink(
                            entry.Key, mount.Id),
                        entry.Value);
                }

                // This lookup cannot miss, since every mount in the list was registered with its
                // own list.
                List<Difference> mountDiffs = diffsIndexedByMount[mount.Id];

                // Both filtered lists are computed once per mount and only passed down through the
                // moved-directory recursion.
                List<Difference> deletedDiffs = GetDeletedDiffs(mountDiffs);
                List<Difference> changedDiffs = GetChangedDiffs(mountDiffs);

                foreach (Difference diff in mountDiffs)
                {
                    switch (diff.Status)
                    {
                        case Difference.DiffNodeStatus.Added:
                            // Added items exist only in the new tree, so the node is found by path
                            // there rather than in the old-tree index.
                            Node newNode = FindNode(newTree, diff.Path);
                            MarkAsCreatedPath(diff.Path, newNode, markFilesAsDirtyOperations);
                            break;

                        case Difference.DiffNodeStatus.Deleted:
                            if (diff.IsDirectory)
                            {
                                // A deleted xlink carries a Guid item id and is found among the
                                // xlinks; any other directory carries a long id and is found among
                                // the items; an id absent from the index throws.
                                UpdateDeletedDirectory(
                                    diff is DiffXlinkChanged ?
                                        mountIndex.Xlinks[(Guid)diff.ItemId] : mountIndex.Items[(long)diff.ItemId],
                                    diff.Path,
                                    markFilesAsDirtyOperations);
                            }
                            else
                            {
                                // A deleted file needs no tree lookup; only its path is reported.
                                MarkAsDeletedPath(diff.Path, markFilesAsDirtyOperations);
                            }

                            break;

                        case Difference.DiffNodeStatus.Moved:
                            DiffMoved diffMoved = (DiffMoved)diff;

                            // The moved item is resolved by item id in the old-tree index, so the
                            // children walked below are those it had before the move.
                            Node node = mountIndex.Items[(long)diff.ItemId];

                            if (diff.IsDirectory)
                            {
                                UpdateMovedDirectory(
                                    deletedDiffs,
                                    changedDiffs,
                                    node,
                                    diffMoved.SrcPath,
                                    diffMoved.DstPath,
                                    markFilesAsDirtyOperations);
                            }
                            else
                            {
                                MarkAsRenamedPath(
                                    diffMoved.SrcPath,
                                    diffMoved.DstPath,
                                    node,
                                    markFilesAsDirtyOperations);
                            }

                            break;

                        case Difference.DiffNodeStatus.Changed:
                            // Changed content belongs to the new tree, so the node comes from
                            // newTree by path.
                            Node changedNode = FindNode(newTree, diff.Path);
                            MarkAsUpdatedPath(diff.Path, changedNode, markFilesAsDirtyOperations);
                            break;
                    }
                }
            }

            markFilesAsDirtyOperations.Flush();
        }

        /// <summary>
        /// With no trees available every node passed to the sink is null; changes are reported
        /// first, then removals, then additions, and the sink is flushed once.
        /// </summary>
        internal static void UpdatePaths(
            List<string> changedPaths,
            List<string> removedPaths,
            List<string> addedPaths,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            foreach (string path in changedPaths)
            {
                MarkAsUpdatedPath(path, null, markFilesAsDirtyOperations);
            }

            foreach (string path in removedPaths)
            {
                MarkAsDeletedPath(path, markFilesAsDirtyOperations);
            }

            foreach (string path in addedPaths)
            {
                MarkAsCreatedPath(path, null, markFilesAsDirtyOperations);
            }

            markFilesAsDirtyOperations.Flush();
        }

        /// <summary>
        /// Each MarkAs wrapper only converts repository paths to local relative paths before
        /// forwarding them to the sink.
        /// </summary>
        internal static void MarkAsCreatedPath(
            string cmPath,
            Node node,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            string relativePath = GetLocalRelativePath(cmPath);

            markFilesAsDirtyOperations.MarkAsCreatedPath(relativePath, node);
        }

        internal static void MarkAsDeletedPath(
            string cmPath,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            string relativePath = GetLocalRelativePath(cmPath);

            markFilesAsDirtyOperations.MarkAsDeletedPath(
                relativePath);
        }

        static void MarkAsUpdatedPath(
            string cmPath,
            Node node,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            string relativePath = GetLocalRelativePath(cmPath);

            markFilesAsDirtyOperations.MarkAsUpdatedPath(
                relativePath, node);
        }

        internal static void MarkAsRenamedPath(
            string cmOldPath,
            string cmNewPath,
            Node node,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            string oldRelativePath = GetLocalRelativePath(cmOldPath);
            string newRelativePath = GetLocalRelativePath(cmNewPath);

            markFilesAsDirtyOperations.MarkAsRenamedPath(
                oldRelativePath, newRelativePath, node);
        }

        /// <summary>
        /// Reports a deleted directory depth-first, children before parent. For directory a holding
        /// file b and directory c with file d, the sink gets b, then d, then c, then a, in child
        /// order. Private children are skipped, so they are never reported.
        /// </summary>
        static void UpdateDeletedDirectory(
            Node node,
            string cmPath,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            List<Node> children = node.GetChildrenCopy();

            // A directory with no children, or a null child list, is reported as one deletion.
            if (children == null || children.Count == 0)
            {
                MarkAsDeletedPath(cmPath, markFilesAsDirtyOperations);
                return;
            }

            foreach (Node child in children)
            {
                if (!child.IsControlled())
                    continue;

                if (!child.IsDirectory())
                {
                    MarkAsDeletedPath(
                        Path.Combine(cmPath, child.Name),
                        markFilesAsDirtyOperations);
                    continue;
                }

                UpdateDeletedDirectory(
                    child,
                    Path.Combine(cmPath, child.Name),
                    markFilesAsDirtyOperations);
            }

            // The directory itself is reported last, after all its controlled contents.
            MarkAsDeletedPath(cmPath, markFilesAsDirtyOperations);
        }

        /// <summary>
        /// Reports a moved directory as renames, children before parent. Moving x to y with file f
        /// gives x/f to y/f, then x to y. Private children are handed to UpdatePrivateUnderMoved;
        /// controlled subdirectories recurse with both paths extended by the child's name.
        /// </summary>
        static void UpdateMovedDirectory(
            List<Difference> deletedDiffs,
            List<Difference> changedDiffs,
            Node node,
            string srcCmPath,
            string dstCmPath,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            List<Node> children = node.GetChildrenCopy();

            if (children == null || children.Count == 0)
            {
                MarkAsRenamedPath(srcCmPath, dstCmPath, node, markFilesAsDirtyOperations);
                return;
            }

            foreach (Node child in children)
            {
                if (!child.IsControlled())
                {
                    UpdatePrivateUnderMoved(
                        srcCmPath, dstCmPath, child, markFilesAsDirtyOperations);
                    continue;
                }

                // Repository paths are joined with a forward slash here; GetLocalRelativePath
                // converts them later.
                string movedSrcCmPath = srcCmPath + "/" + child.Name;
                string movedDstCmPath = dstCmPath + "/" + child.Name;

                if (!child.IsDirectory())
                {
                    MarkAsRenamedPath(
                        movedSrcCmPath,
                        movedDstCmPath,
                        child,
                        markFilesAsDirtyOperations);
                    continue;
                }

                UpdateMovedDirectory(
                    deletedDiffs,
                    changedDiffs,
                    child,
                    movedSrcCmPath,
                    movedDstCmPath,
                    markFilesAsDirtyOperations);
            }

            MarkAsRenamedPath(
                srcCmPath, dstCmPath, node, markFilesAsDirtyOperations);
        }

        /// <summary>
        /// A private directory gets its own name appended to both paths before recursing; a private
        /// file receives the parent paths, and UpdatePrivateFileUnderMoved appends its name.
        /// </summary>
        static void UpdatePrivateUnderMoved(
            string srcCmPath,
            string dstCmPath,
            Node node,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            if (node.IsDirectory())
            {
                UpdatePrivateDirectoryUnderMoved(
                    srcCmPath + "/" + node.Name,
                    dstCmPath + "/" + node.Name,
                    node,
                    markFilesAsDirtyOperations);
                return;
            }

            UpdatePrivateFileUnderMoved(srcCmPath, dstCmPath, node, markFilesAsDirtyOperations);
        }

        /// <summary>
        /// Private files below the moved directory are reported as renamed to the destination,
        /// subdirectories recurse, and the source directory itself is then reported as deleted
        /// rather than renamed. A null or empty child list leaves only that deletion.
        /// </summary>
        static void UpdatePrivateDirectoryUnderMoved(
            string srcCmPath,
            string dstCmPath,
            Node node,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            List<Node> children = node.GetChildrenCopy();

            if (children == null)
            {
                MarkAsDeletedPath(srcCmPath, markFilesAsDirtyOperations);
                return;
            }

            foreach (Node child in children)
            {
                if (!child.IsDirectory())
                {
                    UpdatePrivateFileUnderMoved(
                        srcCmPath, dstCmPath, child, markFilesAsDirtyOperations);
                    continue;
                }

                UpdatePrivateDirectoryUnderMoved(
                    srcCmPath + "/" + child.Name,
                    dstCmPath + "/" + child.Name,
                    child,
                    markFilesAsDirtyOperations);
            }

            MarkAsDeletedPath(srcCmPath, markFilesAsDirtyOperations);
        }

        static void UpdatePrivateFileUnderMoved(
            string srcCmPath,
            string dstCmPath,
            Node node,
            IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            MarkAsRenamedPath(
                Path.Combine(srcCmPath, node.Name),
                Path.Combine(dstCmPath, node.Name),
                node,
                markFilesAsDirtyOperations);
        }

        /// <summary>
        /// Groups differences by mount id while keeping mounts in first-seen order; a mount enters
        /// both collections only on its first difference.
        /// </summary>
        static void ClassifyDiffsByMountPoint(
            List<ClientDiff> differences,
            List<MountPointWithPath> mounts,
            Dictionary<MountPointId, List<Difference>> diffsIndexedByMount)
        {
            foreach (ClientDiff entry in differences)
            {
                List<Difference> mountDifferences;

                if (!diffsIndexedByMount.TryGetValue(entry.Mount.Id, out mountDifferences))
                {
                    mounts.Add(entry.Mount);
                    mountDifferences = new List<Difference>();
                    diffsIndexedByMount.Add(entry.Mount.Id, mountDifferences);
                }

                mountDifferences.Add(entry.Diff);
            }
        }

        /// <summary>
        /// Keeps only Deleted differences, preserving their order.
        /// </summary>
        static List<Difference> GetDeletedDiffs(List<Difference> differences)
        {
            List<Difference> result = new List<Difference>();
            foreach (var diff in differences)
            {
                if (diff.Status == Difference.DiffNodeStatus.Deleted)
                {
                    result.Add(diff);
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps only Changed differences, preserving their order.
        /// </summary>
        static List<Difference> GetChangedDiffs(List<Difference> differences)
        {
            List<Difference> result = new List<Difference>();
            foreach (var diff in differences)
            {
                if (diff.Status == Difference.DiffNodeStatus.Changed)
                {
                    result.Add(diff);
                }
            }
            return result;
        }

        /// <summary>
        /// Converts the repository path before walking; despite the parameter name, it is also
        /// called with the new tree.
        /// </summary>
        static Node FindNode(Node oldTree, string path)
        {
            path = WindowsPath.FromCmPath(path);

            return WalkTree.Find(oldTree, path);
        }

        /// <summary>
        /// After conversion, a path that begins with the directory separator loses that one leading
        /// character, so a rooted repository path becomes relative; any other path is returned as
        /// converted.
        /// </summary>
        static string GetLocalRelativePath(string path)
        {
            path = WindowsPath.FromCmPath(path);

            if (path.StartsWith(Path.DirectorySeparatorChar.ToString()))
                return path.Substring(1);

            return path;
        }

        /// <summary>
        /// Receives only relative paths; the node argument is null when calls come from
        /// UpdatePaths, and Flush is called once at the end of each batch.
        /// </summary>
        public interface IMarkFilesAsDirtyOperations
        {
            void MarkAsCreatedPath(string relativePath, Node node);
            void MarkAsDeletedPath(string relativePath);
            void MarkAsUpdatedPath(string relativePath, Node node);
            void MarkAsRenamedPath(string oldPath, string newPath, Node node);
            void Flush();
        }
    }
}
