/*
 * Opens a FileStream for a node in a writable workspace, choosing where the bytes come from.
 * Reading tries the history, info, annotate and virtual file providers in that order before
 * falling back to real content. Read-only controlled files are then served straight from the file
 * cache; other files come from a per-node local content file, copied from the cache on first use.
 * Writing or resetting a read-only controlled file first checks it out under the workspace write
 * lock. A failure to check out or to open local content is logged, shown as a notification and
 * returned as null.
 */
using System;
using System.IO;

using Codice.Client.Common.Connection;
using Codice.Client.Common.Getfile;
using Codice.CM.Common;

using PlasticFs.Writable.Dynamic;
using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;
using PlasticFs.Writable.Virtual;
using PlasticFs.Writable.WkTree;


namespace PlasticFs.Writable
{
    internal static class OpenNodeFileStream
    {
        /// <summary>
        /// The first provider that claims the node id supplies the stream; only when none does is
        /// the node's real content opened.
        /// </summary>
        internal static FileStream ForReading(
            string path,
            Node node,
            History history,
            InfoFiles infoFiles,
            AnnotateFiles annotateFiles,
            VirtualFiles virtualFiles,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            uint nodeId = node.GetNodeId();

            if (history.TryOpenFile(
                nodeId, fileCache, fileDownloader, fsRequestStats, recordItemAccess, out FileStream stream))
            {
                return stream;
            }

            if (infoFiles.TryOpenFile(nodeId, localFiles, out stream))
            {
                return stream;
            }

            if (annotateFiles.TryOpenFile(nodeId, localFiles, out stream))
            {
                return stream;
            }

            if (virtualFiles.TryGetFile(nodeId, out IVirtualFile virtualFile))
            {
                return virtualFile.OpenForReading();
            }

            return ForReadingSymlink(
                path, node, fileCache, fileDownloader, localFiles, fsRequestStats, recordItemAccess, showNotification);
        }

        /// <summary>
        /// Handles three cases: a read-only controlled node reads from the cache file, a private
        /// node reads its local file, and a writable controlled node reads a local copy created
        /// from the cache if absent.
        /// </summary>
        internal static FileStream ForReadingSymlink(
            string path,
            Node node,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            string contentPath;

            Node.Controlled controlled = node.ControlledInfo;

            // The cache path is opened directly, without the catch in OpenLocalContent, so an open
            // failure propagates to the caller.
            if (Node.IsControlledAndReadOnly(controlled))
            {
                contentPath = fileCache.GetFile(
                    controlled.RepSpec,
                    controlled.RevInfo,
                    path,
                    fileDownloader,
                    fsRequestStats,
                    recordItemAccess,
                    showNotification);

                return BuildFileStream.Build(contentPath, FileMode.Open, FileAccess.Read);
            }

            contentPath = localFiles.GetPathForFile(node.GetNodeId());

            // A private node has no repository revision, so only its local file can hold content.
            if (controlled == null)
                return OpenLocalContent(path, contentPath, FileAccess.Read, showNotification);

            // An existing local copy already holds the current content and is reused; otherwise it
            // is created from the cache without overwriting.
            if (File.Exists(contentPath))
                return OpenLocalContent(path, contentPath, FileAccess.Read, showNotification);

            CreateLocalContent(
                path, contentPath, false,
                controlled.RepSpec, controlled.RevInfo,
                fileCache, fileDownloader, fsRequestStats, recordItemAccess, showNotification);

            return OpenLocalContent(path, contentPath, FileAccess.Read, showNotification);
        }

        /// <summary>
        /// A virtual file decides its own writing behavior; every other node goes through the
        /// local-content path.
        /// </summary>
        internal static FileStream ForWriting(
            string path,
            Node node,
            VirtualFiles virtualFiles,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordCacheAccess,
            WorkspaceInfo wkInfo,
            WorkspaceContent workspaceContent,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            if (virtualFiles.TryGetFile(node.GetNodeId(), out IVirtualFile virtualFile))
            {
                return virtualFile.OpenForWriting();
            }

            return ForWritingSymlink(
                path, node, fileCache, fileDownloader, localFiles, fsRequestStats, recordCacheAccess,
                wkInfo, workspaceContent, solveWorkingBranch, lockItem, changesTreeOperations,
                workspaceLockPid, operationProcessId, wkTree, wkChangesTree, showNotification);
        }

        internal static FileStream ForWritingSymlink(
            string path,
            Node node,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordCacheAccess,
            WorkspaceInfo wkInfo,
            WorkspaceContent workspaceContent,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            string contentPath = localFiles.GetPathForFile(node.GetNodeId());

            Node.Controlled controlled = node.ControlledInfo;

            // For readonly files the pattern is:
            // 1. Try to checkout
            // 2. Copy the workspace content to the local path
            // 3. Open the local path
            if (Node.IsControlledAndReadOnly(controlled))
            {
                // On a failed checkout null is returned, and the caller must treat it as "cannot
                // write".
                if (!TryCheckout(
                        path, node, localFiles,
                        wkInfo, workspaceContent, solveWorkingBranch, lockItem,
                        changesTreeOperations, workspaceLockPid, operationProcessId,
                        wkTree, wkChangesTree, showNotification))
                {
                    return null;
                }

                // Overwrite is true, so any file already at contentPath is replaced with the cache
                // content of the revision captured before checkout.
                CreateLocalContent(
                    path, contentPath, true,
                    controlled.RepSpec, controlled.RevInfo,
                    fileCache, fileDownloader, fsRequestStats, recordCacheAccess, showNotification);

                return OpenLocalContent(
                    path, contentPath, FileAccess.ReadWrite, showNotification);
            }

            // A private node is opened for writing in place, with no cache involved.
            if (controlled == null)
            {
                return OpenLocalContent(
                    path, contentPath, FileAccess.ReadWrite, showNotification);
            }

            // CHECKOUT_UNCHANGED_MERGE case
            // In case of a "checkout unchanged", the file would exist already and nothing
            // to do with the content, just open the existing file
            if (File.Exists(contentPath))
            {
                return OpenLocalContent(
                    path, contentPath, FileAccess.ReadWrite, showNotification);
            }

            // A writable controlled node without a local copy gets one from the cache, then the
            // copy is opened read-write.
            CreateLocalContent(
                path, contentPath, false,
                controlled.RepSpec, controlled.RevInfo,
                fileCache, fileDownloader, fsRequestStats, recordCacheAccess, showNotification);

            return OpenLocalContent(path, contentPath, FileAccess.ReadWrite, showNotification);
        }

        internal static FileStream ForReset(
            string fileName,
            Node node,
            VirtualFiles virtualFiles,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            WorkspaceContent workspaceContent,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            // If the node is virtual open the stream from node logic
            if (virtualFiles.TryGetFile(node.GetNodeId(), out IVirtualFile virtualFile))
            {
                return virtualFile.OpenForReset();
            }

            return ForResetSymlink(
                fileName, node, localFiles,
                wkInfo, workspaceContent, solveWorkingBranch, lockItem,
                changesTreeOperations, workspaceLockPid, operationProcessId,
                wkTree, wkChangesTree, showNotification);
        }

        /// <summary>
        /// After a successful checkout of a read-only file, the local path is opened with
        /// OpenOrCreate and nothing is copied in, so the stream starts with whatever the local file
        /// holds, or empty. Open failures here are not caught.
        /// </summary>
        internal static FileStream ForResetSymlink(
            string fileName,
            Node node,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            WorkspaceContent workspaceContent,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            // For reset of readonly files:
            // 1.- Checkout the file
            // 2.- Open the checkout out file and return the stream without copying the content
            if (Node.IsControlledAndReadOnly(node.ControlledInfo))
            {
                if (!TryCheckout(
                        fileName, node, localFiles, wkInfo, workspaceContent,
                        solveWorkingBranch, lockItem, changesTreeOperations,
                        workspaceLockPid, operationProcessId,
                        wkTree, wkChangesTree, showNotification))
                {
                    return null;
                }
            }

            return BuildFileStream.Build(
                localFiles.GetPathForFile(node.GetNodeId()), FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        static bool TryCheckout(
            string fileName,
            Node node,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            WorkspaceContent workspaceContent,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            // Waits at most 60000 ms (60 seconds) for exclusive workspace access; on timeout the
            // user is notified and no checkout is attempted.
            if (!workspaceContent.ReaderWriterLock.TryEnterWriteLock(60000))
            {
                mLog.ErrorFormat(
                    "Could not checkout '{0}' because the workspace is busy", fileName);

                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantCheckoutItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantCheckoutItemWorkspaceBusyNotificationMessage, node.Name));

                return false;
            }

            try
            {
                // The Windows file name is converted to a repository path for the checkout.
                return ApplyNodeOperation.TryCheckout(
                    workspaceContent.GetTree(), node, CmPath.FromWindows(fileName),
                    localFiles, wkInfo, solveWorkingBranch, lockItem,
                    changesTreeOperations, workspaceLockPid, operationProcessId,
                    wkTree, wkChangesTree, showNotification);
            }
            finally
            {
                // The write lock is released even if the checkout throws.
                workspaceContent.ReaderWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The cache returns a path to the revision's content, which is copied to contentPath; with
        /// overwrite false, File.Copy throws if the destination exists.
        /// </summary>
        static void CreateLocalContent(
            string path,
            string contentPath,
            bool overwrite,
            RepositorySpec repSpecToCreateLocalContent,
            RevisionInfo revInfoToCreateLocalContent,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordCacheAccess,
            IShowNotification showNotification)
        {
            System.IO.File.Copy(
                fileCache.GetFile(
                    repSpecToCreateLocalContent,
                    revInfoToCreateLocalContent,
                    path,
                    fileDownloader,
                    fsRequestStats,
                    recordCacheAccess,
                    showNotification),
                contentPath,
                overwrite);
        }

        /// <summary>
        /// Any exception while opening is logged, shown to the user and turned into a null result.
        /// </summary>
        static FileStream OpenLocalContent(
            string path, string contentPath, FileAccess access, IShowNotification showNotification)
        {
            try
            {
                return BuildFileStream.Build(contentPath, FileMode.Open, access);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error opening the local content ({0}) for the file '{1}'. Error: {2}",
                    contentPath, path, e.Message);

                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantOpenLocalContentNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantOpenLocalContentNotificationMessage, path, e.Message));

                return null;
            }
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("plasticfs");
    }
}
