/*
 * Switches the workspace to a new selector. Run reads the current tree and changeset under a read
 * lock and decides whether anything must change. If so, it loads the new selector tree and merges
 * it with the pending local changes under a write lock, then updates the file cache after all
 * locks are released. The workspace's reader-writer lock guards tree, changeset and selector, and
 * every lock attempt gives up after LOCK_TIMEOUT. Selector progress is marked finished once the
 * tree work ends, whether that work succeeded, returned early or threw, and before the cache
 * update starts.
 */
using System;
using System.Threading;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Selectors;
using Codice.LogWrapper;

using PlasticFs.Writable.BranchExpansion;
using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;
using PlasticFs.Writable.Virtual;
using PlasticFs.Writable.WkTree;

namespace PlasticFs.Writable
{
    internal static class ChangeSelector
    {
        /// <summary>
        /// Bundles everything one selector switch needs so it can travel as the single object
        /// argument of Run. MarkFilesAsDirty and RecordItemAccess may be null, and Run checks both
        /// before use.
        /// </summary>
        internal struct Info
        {
            internal readonly WorkspaceInfo WorkspaceInfo;
            internal readonly WorkspaceContent WorkspaceContent;
            internal readonly FileCache FileCache;
            internal readonly PlasticAPI PlasticApi;
            internal readonly PlasticWkTree WkTree;
            internal readonly PlasticWkChangesTree WkChangesTree;
            internal readonly string NewSelector;
            internal readonly IMarkFilesAsDirty MarkFilesAsDirty;
            internal readonly ISetSelectorProgress SetSelectorProgress;
            internal readonly RecordItemAccess RecordItemAccess;
            internal readonly FileCache.IFileDownloader FileDownloader;
            internal readonly SolveWorkingBranch SolveWorkingBranch;
            internal readonly short DownloadThreadsCount;
            internal readonly IShowNotification ShowNotification;

            internal Info(
                WorkspaceInfo wkInfo,
                WorkspaceContent workspaceContent,
                FileCache fileCache,
                PlasticAPI plasticApi,
                PlasticWkTree wkTree,
                PlasticWkChangesTree wkChangesTree,
                string newSelector,
                IMarkFilesAsDirty markFilesAsDirty,
                ISetSelectorProgress setSelectorProgress,
                RecordItemAccess recordItemAccess,
                FileCache.IFileDownloader fileDownloader,
                SolveWorkingBranch solveWorkingBranch,
                short downloadThreadsCount,
                IShowNotification showNotification)
            {
                WorkspaceInfo = wkInfo;
                WorkspaceContent = workspaceContent;
                FileCache = fileCache;
                PlasticApi = plasticApi;
                WkTree = wkTree;
                WkChangesTree = wkChangesTree;
                NewSelector = newSelector;
                MarkFilesAsDirty = markFilesAsDirty;
                SolveWorkingBranch = solveWorkingBranch;
                SetSelectorProgress = setSelectorProgress;
                RecordItemAccess = recordItemAccess;
                FileDownloader = fileDownloader;
                DownloadThreadsCount = downloadThreadsCount;
                ShowNotification = showNotification;
            }
        }

        internal static void Run(object o)
        {
            // The cast happens before the try, so an argument that is not an Info throws out of
            // Run without being logged or notified.
            Info info = (Info)o;

            try
            {
                WorkspaceSelector workspaceSelector;
                Node oldTree;
                Node newTree;
                try
                {
                    // Resolves the selector text and then the repository it targets. An exception
                    // from either goes to the outer catch, which logs it and notifies the user.
                    workspaceSelector = info.PlasticApi.GetWorkspaceSelector(info.NewSelector);

                    RepositorySpec newRepositorySpec = info.PlasticApi.GetTargetSelectorRepSpec(workspaceSelector);

                    // On timeout the workspace is left untouched, and progress is still marked
                    // finished by the finally below.
                    if (!info.WorkspaceContent.ReaderWriterLock.TryEnterReadLock(LOCK_TIMEOUT))
                    {
                        mLog.Error("Can't get the loaded content because the workspace is locked.");
                        return;
                    }

                    RepositorySpec oldRepositorySpec;
                    long oldChangesetId;

                    // Changeset id and tree are read under one lock so that both describe the same
                    // loaded state.
                    try
                    {
                        oldChangesetId = info.WorkspaceContent.GetChangesetId();
                        oldTree = info.WorkspaceContent.GetTree();
                    }
                    finally
                    {
                        info.WorkspaceContent.ReaderWriterLock.ExitReadLock();
                    }

                    // The captured root node still holds the repository of the loaded content
                    // after the lock is released.
                    oldRepositorySpec = oldTree.ControlledInfo.RepSpec;

                    // With the same repository and an old and new changeset both 42 this is false.
                    // A different repository gives true without asking for the changeset.
                    bool selectorContentChanged = SelectorContentChanged(
                        oldRepositorySpec, oldChangesetId,
                        newRepositorySpec, workspaceSelector, info.PlasticApi);

                    // Any xlink in the current tree forces the full reload path, even when the
                    // repository and changeset are unchanged.
                    bool containsXlinks = ContainsXlinks(oldTree);

                    // On the fast path only the selector text is stored. Tree, changeset, version
                    // and files stay as they are.
                    if (!selectorContentChanged && !containsXlinks)
                    {
                        mLog.Info("Selector didn't change, nothing to do.");

                        if (!info.WorkspaceContent.ReaderWriterLock.TryEnterWriteLock(LOCK_TIMEOUT))
                        {
                            mLog.Error("Can't set the new selector because the workspace is locked.");
                            return;
                        }

                        try
                        {
                            info.WorkspaceContent.SetSelector(info.NewSelector);
                        }
                        finally
                        {
                            info.WorkspaceContent.ReaderWriterLock.ExitWriteLock();
                        }
                        return;
                    }

                    // A null tree is logged and ends the switch before the recorder or downloader
                    // is redirected.
                    TreeContent newSelectorTree = info.PlasticApi.GetSelectorContent(info.NewSelector);
                    if (newSelectorTree == null)
                    {
                        mLog.ErrorFormat(
                            "Can't load selector [{0}]", info.NewSelector);
                        return;
                    }

                    // The item access recorder (absent when access bindings are off) and the
                    // downloader follow the repository, so they are redirected before the new tree
                    // is used.
                    if (!oldRepositorySpec.Equals(newRepositorySpec))
                    {
                        info.RecordItemAccess?.ChangeRepository(
                            newRepositorySpec,
                            newSelectorTree.Tree.RevInfo.RepId);

                        info.FileDownloader.ChangeRepository(
                            newRepositorySpec,
                            newSelectorTree.Tree.RevInfo.RepId);
                    }

                    // The root mount's working branch is resolved before any lock is taken and
                    // applied only after the new tree is in place.
                    BranchInfo newMainCheckoutBrInfo = GetNewMainRepCheckoutBrInfo(
                        newRepositorySpec, workspaceSelector);

                    // The upgradeable read lock still admits plain readers but excludes writers
                    // and other upgradeable holders. It is held from the staleness check below
                    // until the post-update steps are done.
                    if (!info.WorkspaceContent.ReaderWriterLock.TryEnterUpgradeableReadLock(
                        LOCK_TIMEOUT))
                    {
                        mLog.Error("Cannot update the workspace because it's locked.");
                        return;
                    }

                    try
                    {
                        // The tree was not locked between the first read and here, so another
                        // writer may have replaced it. The reference comparison detects this and
                        // abandons the switch instead of merging against a stale tree.
                        if (!Object.ReferenceEquals(oldTree, info.WorkspaceContent.GetTree()))
                        {
                            mLog.Error("Concurrent change selector.");
                            return;
                        }

                        // On timeout the outer finally still releases the upgradeable lock.
                        if (!info.WorkspaceContent.ReaderWriterLock.TryEnterWriteLock(LOCK_TIMEOUT))
                        {
                            mLog.Error("Cannot update the workspace tree because it's locked.");
                            return;
                        }

                        // Stays null when there is no dirty marker, because only that marker
                        // consumes the diff.
                        DiffTree.Result diffMount = null;

                        try
                        {
                            // Builds the new tree from the selector content, the old tree and the
                            // pending local changes, passing the local current time and the
                            // notification service.
                            newTree = MergeWorkspaceTree.MergeNewSelectorTree(
                                DateTime.Now,
                                newSelectorTree,
                                oldTree,
                                info.WorkspaceContent.GetChangesTree(),
                                info.ShowNotification);

                            // The diff of old against new gives the changed, removed and added
                            // path lists that are handed to the dirty marker further down.
                            if (info.MarkFilesAsDirty != null)
                                diffMount = DiffTree.SimpleDiff(oldTree, newTree);

                            // Tree, changeset id and selector text are replaced together inside
                            // the write lock, so a reader never sees them mismatched.
                            info.WorkspaceContent.Update(
                                newTree,
                                newSelectorTree.ChangesetId,
                                info.NewSelector);
                        }
                        finally
                        {
                            info.WorkspaceContent.ReaderWriterLock.ExitWriteLock();
                        }

                        // The version bump happens after the write lock is released but while the
                        // upgradeable lock is still held. FrequentlySaveWorkspaceContent compares
                        // this version to decide whether to save again.
                        info.WorkspaceContent.IncreaseVersion();

                        // The working branch and the changed state of controlled content are
                        // updated while other writers are still excluded.
                        info.SolveWorkingBranch.SetRootMountWorkingBranch(newMainCheckoutBrInfo);

                        ApplyNodeOperation.SetControlledContentAsChanged(
                            info.WkTree,
                            info.WkChangesTree,
                            info.MarkFilesAsDirty);

                        // Same condition under which the diff was computed, so diffMount is not
                        // null here.
                        if (info.MarkFilesAsDirty != null)
                        {
                            info.MarkFilesAsDirty.UpdatePathsAfterSelectorChanged(
                                diffMount.ChangedPaths,
                                diffMount.RemovedPaths,
                                diffMount.AddedPaths);
                        }
                    }
                    finally
                    {
                        info.WorkspaceContent.ReaderWriterLock.ExitUpgradeableReadLock();
                    }
                }
                finally
                {
                    info.SetSelectorProgress.SetAsFinished();
                }

                // Runs outside all workspace locks. It compares the old and new trees to refresh
                // the file cache and downloads with the configured thread count, with no
                // cancellation.
                SwitchUpdateStrategy.Update(
                    oldTree,
                    newTree,
                    new UpdateFileCache(info.FileCache),
                    new UpdateFileDownloader(
                        info.FileCache,
                        info.DownloadThreadsCount,
                        CancellationToken.None));

                mLog.InfoFormat(
                    "Selector correctly changed to {0}", info.NewSelector);
            }
            catch (Exception e)
            {
                // Any failure is logged with the selector and shown to the user as a localized
                // error, and is not rethrown.
                mLog.ErrorFormat("Can't load selector [{0}]. Error loading {1}",
                    info.NewSelector, e.Message);

                info.ShowNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.CantChangeSelectorNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantChangeSelectorGenericErrorMessage,
                        e.Message));
            }
        }

        /// <summary>
        /// The repository is compared first, and the changeset is queried only within the same
        /// repository. For example, old changeset 10 against a new target of 12 gives true.
        /// </summary>
        static bool SelectorContentChanged(
            RepositorySpec oldRepositorySpec,
            long oldChangesetId,
            RepositorySpec newRepositorySpec,
            WorkspaceSelector newSelector,
            PlasticAPI plasticApi)
        {
            if (!oldRepositorySpec.Equals(newRepositorySpec))
                return true;

            // return true if the new selector points to a different changeset
            long newChangesetId = plasticApi.GetTargetSelectorChangeset(
                newSelector);

            return oldChangesetId != newChangesetId;
        }

        /// <summary>
        /// True when WalkTree.FindFirst finds any node under the root that IsXlink accepts.
        /// </summary>
        static bool ContainsXlinks(Node rootNode)
        {
            return WalkTree.FindFirst(rootNode, IsXlink) != null;
        }

        static bool IsXlink(Node node)
        {
            // Nodes without ControlledInfo are never xlinks, and testing ControlledInfo first
            // avoids dereferencing null.
            return node.ControlledInfo != null &&
                   node.ControlledInfo.Xlink != null;
        }

        /// <summary>
        /// Resolves the branch the new selector checks out on, for the workspace root mount point
        /// of the new repository.
        /// </summary>
        static BranchInfo GetNewMainRepCheckoutBrInfo(
            RepositorySpec newRepSpec,
            WorkspaceSelector newSelector)
        {
            return SolveWorkingBranch.GetMainCheckoutBranchInfo(
                newSelector,
                MountPointWithPath.BuildWorkspaceRootMountPoint(newRepSpec));
        }

        /// <summary>
        /// Two minutes in milliseconds, used for every lock attempt in Run.
        /// </summary>
        const int LOCK_TIMEOUT = 120000;

        static readonly ILog mLog = LogManager.GetLogger("ChangeSelector");
    }
}
