/*
 * Walks a tree of changed items breadth first to collect, per repository mount, the items that are
 * checked out but not newly added. Each xlinked directory with children becomes a new mount queued
 * for its own pass, while ordinary directories are scanned within the current pass. Each mount
 * with at least one such item yields its repository, a branch from the given resolver, and item
 * ids with mount-relative paths.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace PlasticFs.Writable
{
    public class MountUnlockCandidates
    {
        internal readonly RepositorySpec RepSpec;
        internal readonly BranchInfo Branch;
        internal readonly List<LockRepItem> Items;

        internal MountUnlockCandidates(
            RepositorySpec repSpec,
            BranchInfo branch,
            List<LockRepItem> items)
        {
            RepSpec = repSpec;
            Branch = branch;
            Items = items;
        }
    }

    internal static class FindUnlockCandidates
    {
        /// <summary>
        /// Returns null when there is no directory or it has no children. Otherwise it returns a
        /// list, which is empty when no mount has anything to unlock.
        /// </summary>
        internal static List<MountUnlockCandidates> FindUnderDir(
            RepositorySpec repSpec,
            TreeChangedNode chgDirNode,
            ISolveBranchNameForUnlock solveBranchName)
        {
            if (chgDirNode == null ||
                !chgDirNode.HasChildren)
                return null;

            // The start path is relative to the nearest xlinked ancestor, or to the top of the
            // tree when there is none.
            string relativeCmPath = GetMountRelativeCmPath.FromChgNode(chgDirNode);

            Queue<SubTreeInfo> pendingMounts = new Queue<SubTreeInfo>();
            pendingMounts.Enqueue(new SubTreeInfo(repSpec, relativeCmPath, chgDirNode));

            List<MountUnlockCandidates> result = new List<MountUnlockCandidates>();

            // The queue grows while it is drained, because each pass can enqueue the xlinked
            // mounts it meets.
            while (pendingMounts.Count > 0)
            {
                MountUnlockCandidates mountCandidates = FindMountCandidates(
                    pendingMounts.Dequeue(), pendingMounts, solveBranchName);

                if (mountCandidates == null)
                    continue;

                result.Add(mountCandidates);
            }

            return result;
        }

        static MountUnlockCandidates FindMountCandidates(
            SubTreeInfo subTreeInfo,
            Queue<SubTreeInfo> pendingMounts,
            ISolveBranchNameForUnlock solveBranchName)
        {
            Queue<TreeChangedNode> pendingChgDirs = new Queue<TreeChangedNode>();
            pendingChgDirs.Enqueue(subTreeInfo.SubTree);

            List<LockRepItem> itemsToUnlock = new List<LockRepItem>();

            while (pendingChgDirs.Count > 0)
            {
                TreeChangedNode currentChgDir = pendingChgDirs.Dequeue();

                foreach (TreeChangedNode child in currentChgDir.Children)
                {
                    // An xlinked child is not scanned in this pass. Its subtree is queued with the
                    // xlink's repository and an empty base path, and an empty one is skipped.
                    if (child.Xlinked)
                    {
                        if (child.HasChildren)
                            pendingMounts.Enqueue(new SubTreeInfo(
                                child.ClientXLink.RepSpec, "", child));

                        continue;
                    }

                    if (child.IsDirectory())
                    {
                        if (child.HasChildren)
                            pendingChgDirs.Enqueue(child);

                        continue;
                    }

                    if (!child.CheckedOut)
                        continue;

                    // Added items are skipped even when checked out, so only checked-out items
                    // with an existing revision remain.
                    if (child.Added)
                        continue;

                    itemsToUnlock.Add(new LockRepItem(
                        child.RevInfo.ItemId,
                        GetRelativeCmPath(
                            child, subTreeInfo.RelativeSubTreeCmPath, subTreeInfo.SubTree)));
                }
            }

            // Mounts with nothing to unlock are dropped without calling the branch resolver.
            if (itemsToUnlock.Count == 0)
                return null;

            BranchInfo branch = solveBranchName.GetBranchName(
                subTreeInfo.RepSpec,
                subTreeInfo.SubTree);

            return new MountUnlockCandidates(
                subTreeInfo.RepSpec, branch, itemsToUnlock);
        }

        /// <summary>
        /// Prefixes parent names up to, but not including, the subtree root, then adds the base
        /// path. For an xlink mount with base "" and node a/b.txt the result is "/a/b.txt".
        /// </summary>
        static string GetRelativeCmPath(
            TreeChangedNode chgNode,
            string relativeSubTreeCmPath,
            TreeChangedNode subTree)
        {
            string result = chgNode.Name;
            for (TreeChangedNode parent = chgNode.Parent;
                 parent != subTree; parent = parent.Parent)
            {
                result = parent.Name + "/" + result;
            }

            return relativeSubTreeCmPath + "/" + result;
        }

        /// <summary>
        /// One queued mount: its repository, the path of its root relative to the mount, and the
        /// changed node where scanning starts.
        /// </summary>
        struct SubTreeInfo
        {
            internal readonly RepositorySpec RepSpec;
            internal readonly string RelativeSubTreeCmPath;
            internal readonly TreeChangedNode SubTree;

            internal SubTreeInfo(
                RepositorySpec repSpec,
                string relativeCmPath,
                TreeChangedNode subTree)
            {
                RepSpec = repSpec;
                RelativeSubTreeCmPath = relativeCmPath;
                SubTree = subTree;
            }
        }
    }
}
