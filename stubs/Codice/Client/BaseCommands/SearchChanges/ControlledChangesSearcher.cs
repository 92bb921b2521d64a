// Stand-in for the client library's search of workspace changes: the controlled changes (added,
// checked out, changed, moved, deleted) read from the tree of changes beside the workspace tree
// that an adapter exposes, and whether the items below an ignored directory must be visited.
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.SearchChanges
{
    public class WorkspaceStatusTimes
    {
        public TimeSpan SearchTime { get; set; }
    }

    public interface ISearchChanges
    {
        List<ChangeInfo> Search(ref WorkspaceStatusTimes times, out int visitedNodes);
    }

    public static class DiskChangesSearcher
    {
        // Children of an ignored directory matter when ignored items are listed, or when an
        // exception rule may keep some of them.
        public static bool AreIgnoreChildrenNeeded(
            string path, WkIgnoredFilesFilter filter, WorkspaceStatusOptions options)
        {
            return options.HasFlag(WorkspaceStatusOptions.OnlyIgnored)
                || (filter != null && filter.HasExceptions);
        }
    }

    public class ControlledChangesSearcher<T> : ISearchChanges where T : class
    {
        public interface IAdaptTreeNode
        {
            TreeChangedNode GetChangedTreeForPath(string path);
            List<T> GetChildren(T node);
            FsNode GetFsNode(ChangeTypes changeTypes, T node);
            FileLocalInfo GetFileLocalInfo(T node);
            MountPointWithPath GetMountPointForPath(
                string path, TreeChangedNode chgNode, T node, MountPointWithPath parentMount);
            string GetName(T node);
            RevisionInfo GetRevisionInfo(T node);
            T GetTreeForPath(string path, bool bRecurse);
            ClientXlink GetXlink(T node);
            bool HasChildren(T node);
            void AcquireReaderLock();
            void ReleaseReaderLock();
        }

        public ControlledChangesSearcher(
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            IAdaptTreeNode adapter,
            ICmdNotifier notifier,
            FileTypeChecker fileTypeChecker)
        {
            mWkInfo = wkInfo;
            mOptions = options;
            mAdapter = adapter;
            mFileTypeChecker = fileTypeChecker;
        }

        List<ChangeInfo> ISearchChanges.Search(ref WorkspaceStatusTimes times, out int visitedNodes)
        {
            DateTime start = DateTime.UtcNow;
            List<ChangeInfo> result = new List<ChangeInfo>();
            visitedNodes = 0;

            mAdapter.AcquireReaderLock();
            try
            {
                string wkPath = mWkInfo.ClientPath;
                TreeChangedNode chgRoot = mAdapter.GetChangedTreeForPath(wkPath);
                if (chgRoot != null)
                {
                    T root = mAdapter.GetTreeForPath(wkPath, true);
                    MountPointWithPath rootMount = mAdapter.GetMountPointForPath(wkPath, chgRoot, root, null);
                    SearchChildren(wkPath, chgRoot, root, rootMount, result, ref visitedNodes);
                }
            }
            finally
            {
                mAdapter.ReleaseReaderLock();
            }

            times.SearchTime = DateTime.UtcNow - start;
            return result;
        }

        void SearchChildren(
            string path, TreeChangedNode chgDir, T dir, MountPointWithPath mount,
            List<ChangeInfo> result, ref int visitedNodes)
        {
            foreach (TreeChangedNode chgChild in chgDir.Children)
            {
                visitedNodes++;
                string childPath = WorkspacePath.GetWorkspacePathFromCmPath(
                    path, "/" + chgChild.Name, Path.DirectorySeparatorChar);

                T child = chgChild.Deleted || chgChild.Status == TreeNodeStatus.MovedSrc ?
                    null : FindChild(dir, chgChild.Name);

                MountPointWithPath childMount = chgChild.Xlinked || (child != null && mAdapter.GetXlink(child) != null) ?
                    mAdapter.GetMountPointForPath(childPath, chgChild, child, mount) : mount;

                ChangeTypes changeTypes = GetChangeTypes(chgChild, child);
                if (changeTypes != ChangeTypes.None)
                    result.Add(BuildChangeInfo(childPath, chgChild, child, childMount, changeTypes));

                if (chgChild.HasChildren)
                    SearchChildren(childPath, chgChild, child, childMount, result, ref visitedNodes);
            }
        }

        ChangeTypes GetChangeTypes(TreeChangedNode chgNode, T node)
        {
            ChangeTypes result = ChangeTypes.None;
            switch (chgNode.Status)
            {
                case TreeNodeStatus.Added:
                    if (HasAny(WorkspaceStatusOptions.Checkedout | WorkspaceStatusOptions.Controlled))
                        result |= ChangeTypes.Added;
                    return result;
                case TreeNodeStatus.Deleted:
                    return HasAny(WorkspaceStatusOptions.Deleted) ? ChangeTypes.Deleted : ChangeTypes.None;
                case TreeNodeStatus.MovedSrc:
                    return ChangeTypes.None;
                case TreeNodeStatus.MovedDst:
                    if (HasAny(WorkspaceStatusOptions.Moved))
                        result |= ChangeTypes.Moved;
                    break;
            }

            if (!chgNode.CheckedOut)
                return result;

            if (HasAny(WorkspaceStatusOptions.Checkedout))
                result |= ChangeTypes.Checkedout;

            if (HasAny(WorkspaceStatusOptions.Changed) && IsChanged(chgNode, node))
                result |= ChangeTypes.Changed;

            return result;
        }

        // A checked-out file is changed when what is on disk differs from its revision.
        bool IsChanged(TreeChangedNode chgNode, T node)
        {
            if (node == null || chgNode.IsDirectory() || chgNode.RevInfo == null)
                return false;

            FsNode fsNode = mAdapter.GetFsNode(ChangeTypes.Changed, node);
            if (fsNode == FsNode.Missing || fsNode.Size != chgNode.RevInfo.Size)
                return true;

            FileLocalInfo localInfo = mAdapter.GetFileLocalInfo(node);
            return localInfo != null && localInfo.Hash != null && chgNode.RevInfo.Hash != null
                && localInfo.Hash != chgNode.RevInfo.Hash;
        }

        ChangeInfo BuildChangeInfo(
            string path, TreeChangedNode chgNode, T node, MountPointWithPath mount, ChangeTypes changeTypes)
        {
            RevisionInfo revInfo = chgNode.RevInfo ?? (node != null ? mAdapter.GetRevisionInfo(node) : null);
            FsNode fsNode = node != null ? mAdapter.GetFsNode(changeTypes, node) : FsNode.Missing;

            TreeChangedNode moveSource = chgNode.MovedDst ? chgNode.GetMoveReference() : null;

            return new ChangeInfo
            {
                ChangeTypes = changeTypes,
                DataType = GetDataType(revInfo, fsNode, chgNode.Name),
                Path = path,
                OldPath = moveSource != null ? WorkspacePath.GetWorkspacePathFromCmPath(
                    mWkInfo.ClientPath, moveSource.GetCmPath(), Path.DirectorySeparatorChar) : null,
                Mount = mount,
                RevInfo = revInfo,
                LocalInfo = fsNode,
            };
        }

        EnumRevisionType GetDataType(RevisionInfo revInfo, FsNode fsNode, string name)
        {
            if (revInfo != null && revInfo.Type != EnumRevisionType.FromWorkspace)
                return revInfo.Type;

            if (fsNode.IsDirectory)
                return EnumRevisionType.enDirectory;

            if (mFileTypeChecker != null && mFileTypeChecker.GetMatchedType(
                    null, name, Path.GetExtension(name)) == FileType.FT_BINARY)
                return EnumRevisionType.enBinary;

            return EnumRevisionType.enText;
        }

        T FindChild(T dir, string name)
        {
            if (dir == null || !mAdapter.HasChildren(dir))
                return null;

            foreach (T child in mAdapter.GetChildren(dir))
            {
                if (PathHelper.IsSameName(mAdapter.GetName(child), name))
                    return child;
            }
            return null;
        }

        bool HasAny(WorkspaceStatusOptions flags)
        {
            return (mOptions & flags) != 0;
        }

        readonly WorkspaceInfo mWkInfo;
        readonly WorkspaceStatusOptions mOptions;
        readonly IAdaptTreeNode mAdapter;
        readonly FileTypeChecker mFileTypeChecker;
    }
}
