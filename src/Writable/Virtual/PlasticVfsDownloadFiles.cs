/*
 * Accepts a write-only request file naming workspace paths whose controlled files should be
 * fetched, and reports progress through the node's size. Opening for write or reset truncates the
 * file, bumps the request counter and marks the download as pending. CloseFile parses the written
 * paths, collects the matching controlled nodes under the workspace read lock, and queues
 * DownloadAll on the thread pool. DownloadAll copies each file from the shared cache when it is
 * there, or downloads it otherwise, then marks the download complete if no newer request has
 * arrived.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Security.AccessControl;

using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;
using PlasticFs.Writable.Virtual;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticFs.Writable.Virtual
{
    /// <summary>
    /// This is an internal file, used to pass the items to download. 
    /// </summary>
    internal class PlasticVfsDownloadFiles : IVirtualFile
    {
        /// <summary>
        /// 60000 ms, used for every lock wait in this class.
        /// </summary>
        const int ONE_MIN_TIMEOUT = 60000;

        internal PlasticVfsDownloadFiles(
            Node node,
            WorkspaceContent wkContent,
            FileCache fileCache,
            WorkspaceLocalFiles localFiles)
        {
            mNode = node;
            mWkContent = wkContent;
            mFileCache = fileCache;
            mLocalFiles = localFiles;
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return false;
        }

        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
        {
            bool bGotLock = false;

            try
            {
                Monitor.TryEnter(
                    mSyncLock,
                    ONE_MIN_TIMEOUT,
                    ref bGotLock);

                if (!bGotLock)
                    return false;

                // The size carries the state: 1 while a request is pending, and 0 once it is
                // complete or abandoned.
                mNode.UpdateWriteLocalInfo(
                    DateTime.UtcNow,
                    mbDownloadComplete ? 0 : 1);

                return true;
            }
            finally
            {
                if (bGotLock)
                    Monitor.Exit(mSyncLock);
            }
        }

        void IVirtualFile.ContentChanged()
        {
        }

        FileStream IVirtualFile.OpenForReading()
        {
            // Only write is allowed
            return null;
        }

        FileStream IVirtualFile.OpenForWriting()
        {
            return CreateFile();
        }

        FileStream IVirtualFile.OpenForReset()
        {
            return CreateFile();
        }

        void IVirtualFile.CloseFile(FileStream fileStream)
        {
            List<string> filesToDownload = null;
            int request = 0;

            bool bGotLock = false;

            try
            {
                Monitor.TryEnter(
                    mSyncLock,
                    ONE_MIN_TIMEOUT,
                    ref bGotLock);

                // If the lock cannot be taken, the request is dropped and marked complete so that
                // the size does not stay at 1.
                if (!bGotLock)
                {
                    mbDownloadComplete = true;
                    return;
                }

                // Rewinds so that parsing starts at the first byte regardless of where the last
                // write left the position.
                fileStream.Position = 0;
                filesToDownload = DeserializeDownloadFilesRequest.Deserialize(fileStream);
                // Captures the request number while locked; DownloadAll compares it later to
                // detect a newer request.
                request = mRequest;
            }
            catch
            {
                mbDownloadComplete = true;
                throw;
            }
            finally
            {
                // The stream is closed on every path, including when parsing fails.
                fileStream.Close();

                if (bGotLock)
                    Monitor.Exit(mSyncLock);
            }

            List<Node> nodesToDownload = new List<Node>();

            // The tree is walked under the workspace read lock; if that lock is not obtained
            // within one minute, the request is abandoned and marked complete.
            if (!mWkContent.ReaderWriterLock.TryEnterReadLock(ONE_MIN_TIMEOUT))
            { 
                mLog.ErrorFormat(
                    "The wkcontent lock cannot be acquired to prepare the deletion without deleting from disk");

                mbDownloadComplete = true;
                return;
            }

            try
            {
                for (int i = 0; i < filesToDownload.Count; i++)
                {
                    FillNodesToDownload(
                        filesToDownload[i],
                        mWkContent.GetTree(),
                        nodesToDownload);
                }
            }
            catch
            {
                mbDownloadComplete = true;
                throw;
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitReadLock();
            }
            
            // Queued so that closing the file returns immediately; DownloadAll clears the pending
            // state when it finishes, unless a newer request was written meanwhile.
            ThreadPool.QueueUserWorkItem(state => DownloadAll(nodesToDownload, request));
        }

        /// <summary>
        /// Shared by OpenForWriting and OpenForReset. Under the lock it marks a new pending
        /// request, increments mRequest, sets the node size to 0 and returns a truncated ReadWrite
        /// stream. It returns null if the lock stays busy for one minute.
        /// </summary>
        FileStream CreateFile()
        {
            bool bGotLock = false;

            try
            {
                Monitor.TryEnter(
                    mSyncLock,
                    ONE_MIN_TIMEOUT,
                    ref bGotLock);

                if (!bGotLock)
                    return null;

                mbDownloadComplete = false;
                mRequest++;

                string path = mLocalFiles.GetPathForFile(mNode.GetNodeId());

                mNode.UpdateWriteLocalInfo(
                    DateTime.UtcNow,
                    0);

                return BuildFileStream.Build(
                    path,
                    FileMode.Create,
                    FileAccess.ReadWrite);
            }
            finally
            {
                if (bGotLock)
                    Monitor.Exit(mSyncLock);
            }
        }

        /// <summary>
        /// Adds to result the controlled, not checked-out files under cmPath. A file path yields at
        /// most that file, while a directory is walked breadth first. Unknown paths are logged and
        /// skipped, and private items are ignored.
        /// </summary>
        static void FillNodesToDownload(
            string cmPath,
            Node tree,
            List<Node> result)
        {
            Node node = WalkTree.FindByCmPath(tree, cmPath);
            if (node == null)
            {
                mLog.ErrorFormat(
                    "The path '{0}' was not found. Cannot download the controlled items under it",
                    cmPath);
                return;
            }

            if (!node.IsControlled())
                return;

            if (!node.IsDirectory())
            {
                if (!node.ControlledInfo.IsCheckedOut)
                    result.Add(node);

                return;
            }

            Queue<Node> queue = new Queue<Node>();
            queue.Enqueue(node);
            while (queue.Count > 0)
            {
                node = queue.Dequeue();

                if (!node.IsDirectory())
                {
                    result.Add(node);
                    continue;
                }

                if (node.GetChildrenCount() == 0)
                    continue;

                // Each directory's children are read under that directory's own lock, waiting up
                // to 300000 ms (five minutes). A directory whose lock is not obtained is logged
                // and its subtree skipped, while the rest of the walk continues.
                bool bLockedForChildren = false;

                try
                {
                    node.AcquireLockForGetChildrenUnsafe(
                        300000,
                        ref bLockedForChildren);

                    if (!bLockedForChildren)
                    {
                        mLog.ErrorFormat(
                            "Skip directory '{0}' downloading controlled under '{1}' because its children are locked.",
                            node.Name,
                            cmPath);
                        continue;
                    }

                    var children = node.GetChildrenUnsafe();
                    foreach (Node child in children)
                    {
                        // Private children are skipped, checked-out files are left out of the
                        // download, and only controlled subdirectories are queued.
                        if (!child.IsControlled())
                            continue;

                        if (!child.IsDirectory())
                        {
                            if (!child.ControlledInfo.IsCheckedOut)
                                result.Add(child);

                            continue;
                        }

                        queue.Enqueue(child);
                    }
                }
                finally
                {
                    node.ReleaseLockForGetChildrenUnsafe(ref bLockedForChildren);
                }
            }
        }

        /// <summary>
        /// Runs on a thread pool thread. Files already in the shared cache are copied over the
        /// node's local file, overwriting it. Others are queued on a single UpdateFileDownloader
        /// sized by the configured download pool, and the final DownloadAll call performs the
        /// queued downloads. Any exception stops the remaining work and is only logged.
        /// </summary>
        void DownloadAll(List<Node> nodesToDownload, int request)
        {
            try
            {
                IUpdateFileDownloader fileDownloader = new UpdateFileDownloader(
                    mFileCache,
                    ClientConfig.Get().GetDownloadPoolSize(),
                    CancellationToken.None);

                foreach(Node node in nodesToDownload)
                {
                    Node.Controlled controlled = node.ControlledInfo;

                    string cacheFilePath = mFileCache.GetFilePath(
                        controlled.RepSpec.Server,
                        controlled.RevInfo);

                    string destPath = mLocalFiles.GetPathForFile(
                        node.GetNodeId());

                    if (File.Exists(cacheFilePath))
                    {
                        File.Copy(
                            cacheFilePath,
                            destPath,
                            true);
                    }
                    else
                    {
                        fileDownloader.Download(
                            controlled.RepSpec,
                            controlled.RevInfo,
                            destPath);
                    }
                }

                fileDownloader.DownloadAll();
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("The requested files cannot be downloaded: {0}", e.Message);
            }
            finally
            {
                // Set even on failure so the request file never stays pending; a newer request
                // stays pending until its own download ends.
                lock (mSyncLock)
                {
                    // For example, request 3 is downloading when a new write bumps mRequest to 4.
                    // When download 3 ends, 3 differs from 4, so the state stays pending until
                    // download 4 ends.
                    if (request == mRequest)
                        mbDownloadComplete = true;
                }
            }
        }

        readonly object mSyncLock = new object();
        readonly Node mNode;
        readonly FileCache mFileCache;

        readonly WorkspaceLocalFiles mLocalFiles;
        readonly WorkspaceContent mWkContent;

        /// <summary>
        /// Marked volatile because CloseFile also sets it outside mSyncLock, in its read-lock and
        /// tree-walk failure paths.
        /// </summary>
        volatile bool mbDownloadComplete = false;
        int mRequest; // counts the requests written, under mSyncLock

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
