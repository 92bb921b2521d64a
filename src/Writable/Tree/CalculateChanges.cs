/*
 * Computes the pending changes of a workspace backed by an in-memory Node tree and returns them as
 * ChangeInfo entries. ForRootNode first gets controlled changes by running
 * ControlledChangesSearcher over the tree through the AdaptTreeNode adapter. That adapter sees
 * only controlled nodes and reads change data from the changes tree. When private or only-ignored
 * results are asked for and the root has children, it then builds an ignore filter from the root's
 * ignore.conf. It walks the tree recursively and appends private or ignored entries to the same
 * list. The optional FileTypeChecker, built from the root's filetypes.conf, serves both passes to
 * pick text or binary types.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.LogWrapper;

using CM = Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

using Codice.Utils;
using WorkspaceInfo = Codice.CM.Common.WorkspaceInfo;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.SearchChanges;

using PlasticFs.Writable.Virtual;
using PlasticFs.Writable.SharedCache;

using FileCache = PlasticFs.Writable.SharedCache.FileCache;
using FileCacheDownloader = PlasticFs.Writable.SharedCache.FileCache.IFileDownloader;

using FileInfo = PlasticFs.Writable.Tree.Node.FileInfo;

namespace PlasticFs.Writable.Tree
{
    internal static class CalculateChanges
    {
        internal static List<ChangeInfo> ForRootNode(
            string wkPath,
            WorkspaceStatusOptions options,
            TreeChangedNode chgTree,
            Node rootNode,
            Node dotPlasticNode,
            Virtual.VirtualFiles virtualFiles,
            WorkspaceLocalFiles localFiles,
            FileCache fileCache,
            FileCacheDownloader fileDownloader,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordItemAccess,
            bool bCheckFileType,
            IShowNotification showNotification)
        {
            // Top-level entries are reported under a mount point built from the root's rep spec;
            // xlinked subtrees get their own mount points further down.
            MountPointWithPath mountPoint = MountPointWithPath.BuildWorkspaceRootMountPoint(
                rootNode.ControlledInfo.RepSpec);

            // With bCheckFileType false the checker stays null, and private files are then
            // reported as binary without their content being inspected.
            FileTypeChecker fileTypeChecker = bCheckFileType ?
                BuildFileTypeChecker(rootNode, localFiles) : null;

            List<ChangeInfo> changes = GetControlledChanges(
                wkPath, options, mountPoint, chgTree, rootNode, fileTypeChecker);

            // Controlled changes are always computed. The private walk, and the ignore filter it
            // needs, are only run when Private or OnlyIgnored is set; building that filter may
            // fetch ignore.conf through the file cache.
            if (!options.HasFlag(WorkspaceStatusOptions.Private) &&
                !options.HasFlag(WorkspaceStatusOptions.OnlyIgnored))
                return changes;

            // A root without children has no private items to find, so the ignore filter is not
            // built.
            if (rootNode.GetChildrenCount() == 0)
                return changes;

            WkIgnoredFilesFilter ignoredFilter = BuildIgnoredFilter(
                wkPath, rootNode, localFiles, fileCache, fileDownloader, fsRequestStats, recordItemAccess, showNotification);

            FillChangesWithPrivates(
                mountPoint, wkPath, rootNode, changes,
                dotPlasticNode, virtualFiles, localFiles,
                ignoredFilter, options, fileTypeChecker);

            return changes;
        }

        static List<ChangeInfo> GetControlledChanges(
            string wkPath,
            WorkspaceStatusOptions options,
            MountPointWithPath rootMountPoint,
            TreeChangedNode chgTree,
            Node rootNode,
            FileTypeChecker fileTypeChecker)
        {
            // The WorkspaceInfo name is the last segment of wkPath; the null argument is passed as
            // it stands.
            var searcher = new ControlledChangesSearcher<Node>(
                new WorkspaceInfo(Path.GetFileName(wkPath), wkPath),
                options,
                new AdaptTreeNode(wkPath, rootMountPoint, chgTree, rootNode),
                null,
                fileTypeChecker);

            // The timings filled in by the search are discarded, as is its out value.
            WorkspaceStatusTimes times = new WorkspaceStatusTimes();

            return ((ISearchChanges)searcher).Search(ref times, out _);
        }

        ///  <exception cref="IOException"></exception>
        static void FillChangesWithPrivates(
            MountPointWithPath mountPoint,
            string path,
            Node node,
            List<ChangeInfo> changes,
            Node dotPlasticNode,
            VirtualFiles virtualFiles,
            WorkspaceLocalFiles localFiles,
            WkIgnoredFilesFilter ignoredFilter,
            WorkspaceStatusOptions options,
            FileTypeChecker fileTypeChecker)
        {
            // Depth-first walk that appends an entry for each uncontrolled item that passes the
            // option filter. It also descends into controlled directories, because they can hold
            // private items. A null child list ends this branch.
            List<Node> nodeChildren = node.GetChildrenCopy();
            if (nodeChildren == null)
                return;

            foreach (Node child in nodeChildren)
            {
                // The .plastic directory is skipped together with everything under it.
                if (child == dotPlasticNode)
                    continue;

                // Nodes registered as virtual files, such as the workspace status file, sit in the
                // tree but are never reported.
                if (virtualFiles.Contains(child.GetNodeId()))
                    continue;

                bool bHasChildren = child.GetChildrenCount() > 0;

                // A controlled leaf can neither be private nor contain privates; its changes come
                // only from the controlled pass.
                if (child.IsControlled() && !bHasChildren)
                    continue;

                // The child name gets a '/' prefix to form a cm-style relative path, and the
                // resulting workspace path uses the platform directory separator.
                string childCmWkPath = "/" + child.Name;
                string childPath = WorkspacePath.GetWorkspacePathFromCmPath(
                    path, childCmWkPath, Path.DirectorySeparatorChar);

                // Controlled nodes don't have a local info, so the mount point needs to be figured out differently
                MountPointWithPath childMountPoint = GetChildMountPointWithPath(
                    mountPoint, childPath, child);

                // Controlled directories keep bIsIgnored false, so ignore rules never stop the
                // walk from descending into them.
                bool bIsIgnored = false;

                if (!child.IsControlled())
                {
                    bIsIgnored = IsIgnored(childPath, ignoredFilter);

                    // Here && binds tighter than ||: an ignored item is added only under
                    // OnlyIgnored, and a non-ignored one only under Private. For example, an
                    // ignored file is skipped when the options hold Private without OnlyIgnored.
                    if (bIsIgnored && options.HasFlag(WorkspaceStatusOptions.OnlyIgnored) ||
                        !bIsIgnored && options.HasFlag(WorkspaceStatusOptions.Private))
                    {
                        changes.Add(BuildPrivateChangeInfo(
                            childMountPoint, childPath, child, localFiles, fileTypeChecker, bIsIgnored));
                    }

                }

                // An uncontrolled directory that was reported is still searched when it has
                // children, so its contents appear as separate entries.
                if (!bHasChildren)
                    continue;

                // For an ignored directory, DiskChangesSearcher.AreIgnoreChildrenNeeded decides
                // from the path, filter and options whether its contents still need listing;
                // otherwise the whole subtree is skipped.
                if (bIsIgnored &&
                    !DiskChangesSearcher.AreIgnoreChildrenNeeded(childPath, ignoredFilter, options))
                    continue;

                // The child's mount point is passed down, so items below an xlink directory are
                // reported under that xlink's mount.
                FillChangesWithPrivates(
                    childMountPoint, childPath, child, changes,
                    dotPlasticNode, virtualFiles, localFiles, ignoredFilter, options, fileTypeChecker);
            }
        }

        /// <summary>
        /// Nodes without controlled info, or without an xlink, inherit the parent's mount point. An
        /// xlink node gets a new mount point with the xlink's rep spec and the node's path. Its id
        /// combines the xlink GUID with the parent mount id, so nested xlinks get distinct ids.
        /// </summary>
        static MountPointWithPath GetChildMountPointWithPath(
            MountPointWithPath mountPoint,
            string cmPath,
            Node node)
        {
            Node.Controlled controlledInfo = node.ControlledInfo;

            if (controlledInfo == null || controlledInfo.Xlink == null)
            {
                return mountPoint;
            }

            return new MountPointWithPath(
                MountPointId.BuildForXlink(controlledInfo.Xlink.GUID, mountPoint.Id),
                controlledInfo.Xlink.RepSpec,
                cmPath);
        }

        /// <summary>
        /// The data type comes from GetPrivateDataType and the change type from bIsIgnored. The
        /// local info is built from the node's own FileInfo.
        /// </summary>
        static ChangeInfo BuildPrivateChangeInfo(
            MountPointWithPath mountPoint,
            string nodeWkPath,
            Node node,
            WorkspaceLocalFiles localFiles,
            FileTypeChecker fileTypeChecker,
            bool bIsIgnored)
        {
            return new ChangeInfo()
            {
                DataType = GetPrivateDataType(
                    nodeWkPath, node, localFiles, fileTypeChecker),
                ChangeTypes = bIsIgnored ? CM.ChangeTypes.Ignored : CM.ChangeTypes.Private,
                Path = nodeWkPath,
                Mount = mountPoint,
                LocalInfo = BuildFsNodeFromFileInfo(
                    node.Name, node.GetFileInfo())
                    };
        }

        /// <summary>
        /// Default status options, used by PlasticWorkspaceStatus when no params file exists.
        /// OnlyIgnored is not part of them, so FillChangesWithPrivates adds only non-ignored
        /// private items under these options.
        /// </summary>
        internal static WorkspaceStatusOptions BuilWorkspaceStatusOptions()
        {
            return WorkspaceStatusOptions.Changed |
                WorkspaceStatusOptions.Private | WorkspaceStatusOptions.Moved |
                WorkspaceStatusOptions.Deleted | WorkspaceStatusOptions.Checkedout |
                WorkspaceStatusOptions.Controlled | WorkspaceStatusOptions.Ignored;
        }

        /// <summary>
        /// Directories and reparse points are classified from the node alone; only regular files go
        /// through the checker.
        /// </summary>
        static CM.EnumRevisionType GetPrivateDataType(
            string nodeWkPath,
            Node node,
            WorkspaceLocalFiles localFiles,
            FileTypeChecker fileTypeChecker)
        {
            if (node.IsDirectory())
                return CM.EnumRevisionType.enDirectory;

            if (node.IsReparsePoint())
                return CM.EnumRevisionType.enSymLink;

            // Without a checker there is no content inspection, and every private file is reported
            // as binary.
            if (fileTypeChecker == null)
                return CM.EnumRevisionType.enBinary;

            // If getting the local path or matching the type throws, a warning is logged and
            // FT_UNKNOWN stays in place.
            FileType calculatedType = FileType.FT_UNKNOWN;
            string localFilePath = string.Empty;

            try
            {
                localFilePath = localFiles.GetPathForFile(node.GetNodeId());

                // The checker reads content from the local file, but takes the name and extension
                // from the workspace path.
                calculatedType = fileTypeChecker.GetMatchedType(
                    localFilePath,
                    Path.GetFileName(nodeWkPath),
                    Path.GetExtension(nodeWkPath));
            }
            catch
            {
                mLog.WarnFormat(
                    "The file type for path '{0}' ({1}) could not be calculated",
                    nodeWkPath, localFilePath);
            }

            // Only FT_BINARY maps to binary; for example, FT_UNKNOWN left by a failed lookup gives
            // enText.
            if (calculatedType != FileType.FT_BINARY)
                return CM.EnumRevisionType.enText;

            return CM.EnumRevisionType.enBinary;
        }

        /// <summary>
        /// Resolves a readable path for the ignore.conf node, or null when the root has none. A
        /// node that is not controlled-and-read-only uses its workspace local file. Otherwise the
        /// file is obtained from the shared FileCache by rep spec, revision and name.
        /// </summary>
        static string GetWkIgnoredLocalFilePath(
            Node ignoredFile,
            WorkspaceLocalFiles localFiles,
            FileCache fileCache,
            FileCacheDownloader fileDownloader,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            if (ignoredFile == null)
                return null;

            Node.Controlled controlledInfo = ignoredFile.ControlledInfo;

            if (!Node.IsControlledAndReadOnly(controlledInfo))
                return localFiles.GetPathForFile(ignoredFile.GetNodeId());

            return fileCache.GetFile(
                controlledInfo.RepSpec, controlledInfo.RevInfo, ignoredFile.Name,
                fileDownloader,
                fsRequestStats,
                recordItemAccess,
                showNotification);
        }

        static WkIgnoredFilesFilter BuildIgnoredFilter(
            string wkPath,
            Node rootNode,
            WorkspaceLocalFiles localFiles,
            FileCache fileCache,
            FileCacheDownloader fileDownloader,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            // A null path from here is passed on to the filter factory as it stands.
            string localFilePath = GetWkIgnoredLocalFilePath(
                rootNode.GetChildByName("ignore.conf"), localFiles,
                fileCache, fileDownloader, fsRequestStats, recordItemAccess, showNotification);

            return WkIgnoredFilesFilter.CreateForWorkspaceFromRepSpec(
                GlobalConfig.Instance,
                rootNode.ControlledInfo.RepSpec,
                wkPath,
                localFilePath,
                true);
        }

        /// <summary>
        /// Unlike ignore.conf, filetypes.conf is always read from its workspace local file. A
        /// missing node gives a null path to FileTypeChecker.
        /// </summary>
        static FileTypeChecker BuildFileTypeChecker(
            Node rootNode, WorkspaceLocalFiles localFiles)
        {
            Node fileTypesFileNode = rootNode.GetChildByName("filetypes.conf");
            string localFilePath = fileTypesFileNode != null ?
                localFiles.GetPathForFile(fileTypesFileNode.GetNodeId()) : null;

            return new FileTypeChecker(
                GlobalConfig.Instance,
                rootNode.ControlledInfo.RepSpec,
                localFilePath,
                true);
        }

        /// <summary>
        /// A null filter treats every path as not ignored.
        /// </summary>
        static bool IsIgnored(string path, WkIgnoredFilesFilter ignoredFilter)
        {
            return ignoredFilter != null && ignoredFilter.IsIgnored(path);
        }

        /// <summary>
        /// Each attribute bit is tested on its own; for example, attributes 0x11 give ReadOnly and
        /// Directory both true. LastWriteTime is read as a UTC file time, and the -1 and false are
        /// passed as they stand.
        /// </summary>
        static FsNode BuildFsNodeFromFileInfo(string name, FileInfo fileInfo)
        {
            return new FsNode(
                (fileInfo.FileAttributes & (uint)FileAttributes.ReadOnly) ==
                    (uint)FileAttributes.ReadOnly,
                (fileInfo.FileAttributes & (uint)FileAttributes.Directory) ==
                    (uint)FileAttributes.Directory,
                DateTime.FromFileTimeUtc((long)fileInfo.LastWriteTime),
                name,
                (long)fileInfo.FileSize,
                -1, false);
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");

        /// <summary>
        /// Adapter that lets ControlledChangesSearcher walk the in-memory Node tree. It maps
        /// workspace paths to nodes and to changes-tree entries, exposes only controlled children,
        /// and derives mount points from xlinks. It holds no state beyond its four constructor
        /// values.
        /// </summary>
        class AdaptTreeNode : ControlledChangesSearcher<Node>.IAdaptTreeNode
        {
            internal AdaptTreeNode(
                string wkPath,
                MountPointWithPath rootMountPoint,
                TreeChangedNode chgTree,
                Node rootNode
                )
            {
                mWkPath = wkPath;
                mRootMountPoint = rootMountPoint;
                mChgTree = chgTree;
                mRootNode = rootNode;
            }

            /// <summary>
            /// The workspace path is turned into a cm path relative to mWkPath before the changes
            /// tree is walked. A found node of another type comes back as null through the as-cast.
            /// </summary>
            TreeChangedNode ControlledChangesSearcher<Node>.IAdaptTreeNode.GetChangedTreeForPath(string path)
            {
                return TreeWalker.GetNodeForPath(
                    WorkspacePath.CmPathFromWorkspacePath(path, mWkPath),
                    mChgTree) as TreeChangedNode;
            }

            List<Node> ControlledChangesSearcher<Node>.IAdaptTreeNode.GetChildren(
                Node node)
            {
                return GetControlledChildren(node);
            }

            FsNode ControlledChangesSearcher<Node>.IAdaptTreeNode.GetFsNode(
                CM.ChangeTypes changeTypes, Node node)
            {
                // A null node maps to FsNode.Missing instead of being dereferenced.
                if (node == null)
                    return FsNode.Missing;

                return BuildFsNodeFromFileInfo(node.Name, node.GetFileInfo());
            }

            FileLocalInfo ControlledChangesSearcher<Node>.IAdaptTreeNode.GetFileLocalInfo(
                Node node)
            {
                if (node == null)
                    return null;

                Node.Controlled controlledInfo = node.ControlledInfo;
                return controlledInfo != null ? controlledInfo.LocalInfo : null;
            }

            /// <summary>
            /// With no parent mount the path is the root and gets the root mount. Otherwise the
            /// changes-tree entry's xlink takes precedence over the node's own. When chgNode is
            /// null, node and its ControlledInfo are dereferenced, so both must be non-null.
            /// </summary>
            MountPointWithPath ControlledChangesSearcher<Node>.IAdaptTreeNode.GetMountPointForPath(
                string path, TreeChangedNode chgNode, Node node, MountPointWithPath parentMount)
            {
                if (parentMount == null)
                    return mRootMountPoint;

                ClientXlink xlink = chgNode != null ? chgNode.ClientXLink : node.ControlledInfo.Xlink;
                if (xlink == null)
                    return parentMount;

                // As in GetChildMountPointWithPath, the new id chains the xlink GUID to the parent
                // mount id, but here the path is converted with WorkspacePath.ClientToCM.
                return new MountPointWithPath(
                    MountPointId.BuildForXlink(xlink.GUID, parentMount.Id),
                    xlink.RepSpec,
                    WorkspacePath.ClientToCM(path, mWkPath));
            }

            string ControlledChangesSearcher<Node>.IAdaptTreeNode.GetName(
                Node node)
            {
                return node.Name;
            }

            CM.RevisionInfo ControlledChangesSearcher<Node>.IAdaptTreeNode.GetRevisionInfo(
                Node node)
            {
                if (node == null)
                    return null;

                Node.Controlled controlledInfo = node.ControlledInfo;
                return controlledInfo != null ? controlledInfo.RevInfo : null;
            }

            Node ControlledChangesSearcher<Node>.IAdaptTreeNode.GetTreeForPath(
                string path, bool bRecurse)
            {
                // A relative path of "." is the workspace root itself; any other path is looked up
                // from the root with WalkTree.Find.
                string relativePath = WorkspacePath.GetWorkspaceRelativePath(
                    mWkPath, path);

                if (relativePath == ".")
                    return mRootNode;

                return WalkTree.Find(mRootNode, relativePath);
            }

            ClientXlink ControlledChangesSearcher<Node>.IAdaptTreeNode.GetXlink(Node node)
            {
                if (node == null)
                    return null;

                Node.Controlled controlledInfo = node.ControlledInfo;
                return controlledInfo != null ? controlledInfo.Xlink : null;
            }

            /// <summary>
            /// The count check avoids building a filtered list for leaves. A directory holding only
            /// private items reports false, so the searcher does not descend into it.
            /// </summary>
            bool ControlledChangesSearcher<Node>.IAdaptTreeNode.HasChildren(Node node)
            {
                if (node.GetChildrenCount() == 0)
                    return false;

                return GetControlledChildren(node).Count > 0;
            }

            /// <summary>
            /// Both lock methods do nothing. In PlasticWorkspaceStatus.TrySetup the search runs
            /// while the workspace content read lock is already held.
            /// </summary>
            void ControlledChangesSearcher<Node>.IAdaptTreeNode.AcquireReaderLock()
            {
            }

            void ControlledChangesSearcher<Node>.IAdaptTreeNode.ReleaseReaderLock()
            {
            }

            /// <summary>
            /// Keeps child order and returns a new list on each call, empty when there are no
            /// children.
            /// </summary>
            List<Node> GetControlledChildren(Node node)
            {
                List<Node> rawChildren = node.GetChildrenCopy();
                if (rawChildren == null || rawChildren.Count == 0)
                    return new List<Node>(0);

                List<Node> result = new List<Node>();

                foreach (Node rawChild in rawChildren)
                {
                    if (!rawChild.IsControlled())
                        continue;

                    result.Add(rawChild);
                }

                return result;
            }

            readonly string mWkPath;
            readonly Node mRootNode;
            readonly TreeChangedNode mChgTree;
            readonly MountPointWithPath mRootMountPoint;
        }
    }
}
