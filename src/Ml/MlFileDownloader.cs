/*
 * Serves file-cache downloads and, after each one, prefetches the files a trained model predicts
 * are used together with the downloaded one. Download fetches the requested revision at once. It
 * then asks the prediction engine for the workspace repository for the items that score best
 * against that revision, finds the controlled nodes in the workspace tree carrying those item ids,
 * and adds one request per node to a shared set. A background worker, started by Start and ended
 * by Stop, waits on mSyncLock, copies the set, fetches the batch into temporary files and moves
 * them into the cache. It removes the batch from the set only after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Update;
using Codice.CM.Common;
using Codice.LogWrapper;

using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;

namespace PlasticFs.Ml
{
    /// <summary>
    /// Implements the file cache's downloader hook. Start must run before Download for predictions
    /// to be queued, because Download enqueues nothing while no worker thread is alive.
    /// </summary>
    internal class MlFileDownloader : FileCache.IFileDownloader
    {
        /// <summary>
        /// Tree-walk predicate over a set of predicted item ids. A node passes only when it is
        /// controlled and its revision's item id, cast to uint, is in the set.
        /// </summary>
        internal class NodeMatchesItemIdCondition
        {
            private readonly HashSet<uint> mItemIds;

            internal NodeMatchesItemIdCondition(HashSet<uint> itemIds)
            {
                mItemIds = itemIds;
            }

            internal bool Condition(Node node)
            {
                // A node without controlled info has no revision to compare, so it never matches.
                if (node.ControlledInfo == null)
                    return false;

                RevisionInfo rev = node.ControlledInfo.RevInfo;
                return mItemIds.Contains((uint)rev.ItemId);
            }
        }

        /// <summary>
        /// One pending prefetch: the revision to fetch, the cache path it must end at, and a
        /// private temporary path that the batch downloader writes to first.
        /// </summary>
        internal class DownloadRequest
        {
            internal readonly RepositorySpec RepSpec;
            internal readonly RevisionInfo RevInfo;
            internal readonly string OutputFile;
            internal readonly string TempFile;

            public static DownloadRequest Build(Node.Controlled controlledNode, FileCache fileCache)
            {
                // The final path comes from the cache for the node's server and revision. Requests
                // whose cache paths are equal collapse into one entry of the set.
                string outputFile = fileCache.GetFilePath(controlledNode.RepSpec.Server, controlledNode.RevInfo);
                // A fresh GUID name under the system temp folder keeps downloads in one batch from
                // writing the same file. The file reaches the cache only through MoveTempFiles,
                // after the whole batch is fetched.
                string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

                return new DownloadRequest(
                    controlledNode.RepSpec,
                    controlledNode.RevInfo,
                    outputFile,
                    tempFile);
            }

            private DownloadRequest(
                RepositorySpec repSpec,
                RevisionInfo revInfo,
                string outputFile,
                string tempFile)
            {
                RepSpec = repSpec;
                RevInfo = revInfo;
                OutputFile = outputFile;
                TempFile = tempFile;
            }
        }

        /// <summary>
        /// Requests are equal when their OutputFile strings are equal, compared ordinally and
        /// case-sensitively. The set therefore holds at most one request per cache path, and
        /// HashSet.Add keeps the first one together with its TempFile.
        /// </summary>
        internal class DownloadRequestEqualityComparer : IEqualityComparer<DownloadRequest>
        {
            bool IEqualityComparer<DownloadRequest>.Equals(DownloadRequest x, DownloadRequest y)
            {
                if (x == y)
                    return true;

                return x.OutputFile == y.OutputFile;
            }

            int IEqualityComparer<DownloadRequest>.GetHashCode(DownloadRequest obj)
            {
                return obj.OutputFile.GetHashCode();
            }
        }

        /// <summary>
        /// Only stores its inputs and builds the batch downloader; no thread runs until Start.
        /// maxPredictedFiles caps the predicted items per Download, though each item may match
        /// several tree nodes.
        /// </summary>
        internal MlFileDownloader(
            WorkspaceContent workspaceContent,
            FileCache fileCache,
            RepositorySpec wkRepSpec,
            RepId wkRepId,
            PlasticAPI api,
            TrainPredictionEngines trainPredictionEngines,
            int maxPredictedFiles,
            short downloaderThreadsCount)
        {
            mWkContent = workspaceContent;
            mFileCache = fileCache;
            mWkRepSpec = wkRepSpec;
            mWkRepId = wkRepId;
            mPlasticApi = api;
            mTrainEngines = trainPredictionEngines;
            mMaxPredictedFiles = maxPredictedFiles;

            mFileDownloader = new FileDownloader(downloaderThreadsCount, noCache: false);
        }

        /// <summary>
        /// The pair is swapped under mSyncLock so that a reader never gets the spec of one
        /// repository with the id of another.
        /// </summary>
        void FileCache.IFileDownloader.ChangeRepository(RepositorySpec newRepSpec, RepId newRepId)
        {
            lock (mSyncLock)
            {
                mWkRepSpec = newRepSpec;
                mWkRepId = newRepId;
            }
        }

        /// <summary>
        /// Calling Start twice keeps the one worker. Without prediction engines no worker starts,
        /// and Download then only fetches the requested file.
        /// </summary>
        void FileCache.IFileDownloader.Start()
        {
            if (mThread != null)
                return;

            if (mTrainEngines == null)
            {
                mLog.Warn("TrainPredictionEngines is null, won't start downloader thread.");
                return;
            }

            mThread = new Thread(ThreadLoop);
            // A background thread, so a worker still waiting does not keep the process alive.
            mThread.IsBackground = true;
            mThread.Name = "MlFileDownloader";
            mThread.Start();
        }

        /// <summary>
        /// The flag and the pulse wake a waiting worker; a worker in the middle of a batch sees the
        /// flag at its next check. Join then blocks until the batch under way, including
        /// DownloadAll, has completed.
        /// </summary>
        void FileCache.IFileDownloader.Stop()
        {
            if (mThread == null)
                return;

            lock (mSyncLock)
            {
                mbIsFinished = true;
                Monitor.Pulse(mSyncLock);
            }

            mThread.Join();
            mThread = null;
        }

        /// <summary>
        /// The requested revision is fetched synchronously, and exceptions from that fetch reach
        /// the caller. Only the prediction step is guarded, so a failing prediction never fails the
        /// caller's download.
        /// </summary>
        void FileCache.IFileDownloader.Download(RepositorySpec repSpec, RevisionInfo revInfo, string outputFile)
        {
            mPlasticApi.GetFile(repSpec, revInfo, outputFile);

            // With no live worker, nothing would consume the queue, so nothing is enqueued. Read
            // once, as Stop may clear it on another thread.
            Thread thread = mThread;
            if (thread == null || !thread.IsAlive)
                return;

            if (mTrainEngines == null)
                return;

            try
            {
                EnqueueCorrelatedItemsToDownload(mFileCache, repSpec, revInfo);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("There was an error enqueing download requests: {0}", e.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// Turns one downloaded revision into queued requests in a chain: revision to model index,
        /// model index to best-scored indexes, indexes to item ids, item ids to tree nodes, and
        /// nodes to requests. A missing step logs and returns without queueing anything.
        /// </summary>
        private void EnqueueCorrelatedItemsToDownload(FileCache fileCache, RepositorySpec repSpec, RevisionInfo revInfo)
        {
            FileIndex fileIndex;
            FilePredictionEngine predictionEngine;

            RepositorySpec wkRepSpec;
            RepId wkRepId;

            // The snapshot is taken so the lookup below uses one consistent pair even if
            // ChangeRepository runs meanwhile.
            lock (mSyncLock)
            {
                wkRepSpec = mWkRepSpec;
                wkRepId = mWkRepId;
            }

            // The engine is looked up for the workspace repository, not for repSpec. The
            // downloaded revision must therefore be present in that engine's file index.
            if (!mTrainEngines.TryGetPredictionEngine(wkRepSpec, wkRepId, out fileIndex, out predictionEngine))
            {
                mLog.ErrorFormat("Could not get prediction engine for rep {0}", repSpec);
                return;
            }

            // The index keys a repository by its (repository id, server) pair as a byte, and an
            // item by that byte plus its item id. Both lookups must succeed before a prediction
            // can be asked for.
            byte repIndex;
            if (!fileIndex.TryGetItemLocationIndex(
                new ItemLocation(revInfo.RepId, repSpec.Server), out repIndex))
            {
                mLog.Info("ItemLocation was not in the FileIndex. Won't download correlated items.");
                return;
            }

            uint itemIndex;
            if (!fileIndex.TryGetItemIndex(
                new Item(repIndex, (uint)revInfo.ItemId), out itemIndex))
            {
                mLog.Info("Item was not in the FileIndex. Won't download correlated items.");
                return;
            }

            // Scores every other index in the file index against itemIndex and returns at most
            // mMaxPredictedFiles indexes, best first.
            List<uint> predictedFilesIndex = QueryFiles.GetBest(
                predictionEngine,
                fileIndex.Count(),
                itemIndex,
                mMaxPredictedFiles);

            if (predictedFilesIndex == null ||
                predictedFilesIndex.Count == 0)
            {
                mLog.Info("No predictions found. Won't download correlated items.");
                return;
            }

            if (mLog.IsInfoEnabled())
                mLog.InfoFormat("Predicted {0} correlated items", predictedFilesIndex.Count);

            // Only the item ids of the predicted items are kept, so the tree walk below matches
            // nodes by item id.
            NodeMatchesItemIdCondition condition = new NodeMatchesItemIdCondition(
                new HashSet<uint>(
                    fileIndex.GetItemsByIndex(predictedFilesIndex).Select(obj => obj.ItemId)));

            // The tree is walked under the workspace read lock. After a minute without that lock
            // the prediction is dropped rather than delaying the caller's download further.
            if (!mWkContent.ReaderWriterLock.TryEnterReadLock(TimeSpan.FromMinutes(1)))
            {
                mLog.Warn("Could not acquire WkContent read lock");
                return;
            }

            List<Node> matchingNodes;
            try
            {
                matchingNodes = WalkTree.FindAll(mWkContent.GetTree(), condition.Condition);
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitReadLock();
            }

            if (mLog.IsInfoEnabled())
                mLog.InfoFormat("Found {0} matching nodes in the tree", matchingNodes.Count);

            // Requests are added under the lock the worker waits on. Duplicates of cache paths
            // already queued are dropped by the set, and the pulse wakes the worker if it is
            // waiting.
            lock (mSyncLock)
            {
                foreach (Node node in matchingNodes)
                {
                    mRequests.Add(DownloadRequest.Build(node.ControlledInfo, fileCache));
                }
                Monitor.Pulse(mSyncLock);
            }
        }

        /// <summary>
        /// Worker body. Each pass snapshots the whole set and fetches it outside the lock, so
        /// Download can keep adding. The snapshot is removed from the set only after the files are
        /// moved. Requests added during a batch wait for the next pass, and one whose cache path
        /// matches an entry of the batch is never added.
        /// </summary>
        private void ThreadLoop()
        {
            while (true)
            {
                try
                {
                    DownloadRequest[] request;

                    lock (mSyncLock)
                    {
                        // An if rather than a while. A spurious or shutdown wake-up falls through
                        // to the checks below, which handle an empty queue. A Stop that pulsed
                        // during the last batch has set the flag, so the wait is not entered.
                        if (mRequests.Count == 0 && !mbIsFinished)
                            Monitor.Wait(mSyncLock);

                        if (IsFinished())
                            break;

                        if (mRequests.Count == 0)
                            continue;

                        // Copying lets the lock be released for the long download while the set
                        // keeps the entries, so a batch that throws is still queued.
                        request = new DownloadRequest[mRequests.Count];
                        mRequests.CopyTo(request, 0);
                    }

                    // Checked again so that a Stop arriving after the copy skips the download.
                    if (IsFinished())
                        break;

                    if (mLog.IsDebugEnabled())
                        mLog.DebugFormat("Going to attend {0} requests", request.Length);

                    foreach (DownloadRequest downloadRequest in request)
                    {
                        // Revisions the cache already holds are not fetched. Their requests still
                        // go through MoveTempFiles and are removed from the set below.
                        if (mFileCache.Contains(
                            downloadRequest.RepSpec.Server, downloadRequest.RevInfo.RepId, downloadRequest.RevInfo.Id))
                            continue;

                        // The cache folder must exist before MoveTempFiles can move the temp file
                        // into it.
                        Directory.CreateDirectory(Path.GetDirectoryName(downloadRequest.OutputFile));

                        // Each file is handed to the batch downloader with the handler for its
                        // server. DownloadAll below is called once for the whole batch.
                        mFileDownloader.Download(
                            mItemHandlerCache.Get(downloadRequest.RepSpec.Server),
                            downloadRequest.RepSpec,
                            downloadRequest.RevInfo,
                            downloadRequest.TempFile);
                    }

                    mFileDownloader.DownloadAll();

                    // One timestamp is used for every revision of the batch that is marked as
                    // used.
                    MoveTempFiles(request, mFileCache, DateTime.UtcNow);

                    lock (mSyncLock)
                    {
                        foreach (DownloadRequest downloadRequest in request)
                        {
                            mRequests.Remove(downloadRequest);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the batch is logged and the loop continues. The snapshot
                    // stays in the set and is retried on the next wake-up, waited for here since
                    // the wait above is skipped while requests are queued.
                    mLog.ErrorFormat("There was an error attending download requests: {0}", e.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);

                    lock (mSyncLock)
                    {
                        if (!mbIsFinished)
                            Monitor.Wait(mSyncLock);
                    }
                }
            }
        }

        private bool IsFinished()
        {
            lock (mSyncLock)
            {
                return mbIsFinished;
            }
        }

        /// <summary>
        /// Each request is handled on its own: a failure is logged, its temp file is deleted and
        /// the loop goes on. The caller still removes the request from the set afterwards, so it is
        /// not retried.
        /// </summary>
        private static void MoveTempFiles(DownloadRequest[] request, FileCache fileCache, DateTime utcNow)
        {
            foreach (DownloadRequest req in request)
            {
                try
                {
                    // An existing cache file is kept and the temp copy is discarded, since
                    // File.Move fails when the destination exists.
                    if (File.Exists(req.OutputFile))
                    {
                        DeleteFile(req.TempFile);
                        continue;
                    }

                    File.Move(req.TempFile, req.OutputFile);
                    // Only a revision whose file was moved in is marked as used, and it gets the
                    // batch timestamp.
                    fileCache.MarkRevisionAsUsed(req.RepSpec.Server, req.RevInfo, utcNow);
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat("There was an error moving the file to its final location '{0}': {1}",
                        req.OutputFile, e.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine, e.StackTrace);

                    DeleteFile(req.TempFile);
                }
            }
        }

        /// <summary>
        /// Logs instead of throwing, so it can be called from the catch block in MoveTempFiles.
        /// File.Delete does not throw for a missing file, so deleting a temp path that was never
        /// written passes quietly.
        /// </summary>
        private static void DeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("There was an error deleting a temporal file: {0}", e.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, e.StackTrace);
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("MlFileDownloader");

        /// <summary>
        /// Set by Stop and read under mSyncLock by the worker.
        /// </summary>
        private bool mbIsFinished;
        /// <summary>
        /// Written by Start and Stop outside the lock; Download copies it into a local before
        /// testing it.
        /// </summary>
        private Thread mThread;

        /// <summary>
        /// Pending requests, one per cache path, guarded by mSyncLock. Entries leave only after
        /// their batch has been moved.
        /// </summary>
        private readonly HashSet<DownloadRequest> mRequests =
                new HashSet<DownloadRequest>(new DownloadRequestEqualityComparer());
        /// <summary>
        /// Used from the worker thread to get the handler for each request's server.
        /// </summary>
        private readonly ItemHandlerCache mItemHandlerCache = new ItemHandlerCache();

        private RepositorySpec mWkRepSpec;
        private RepId mWkRepId;

        private readonly WorkspaceContent mWkContent;
        private readonly FileCache mFileCache;
        private readonly PlasticAPI mPlasticApi;
        private readonly TrainPredictionEngines mTrainEngines;
        private readonly FileDownloader mFileDownloader;
        private readonly int mMaxPredictedFiles;

        /// <summary>
        /// Guards the request set, the stop flag and the workspace repository pair, and is the
        /// monitor for Wait and Pulse between Download, Stop and the worker.
        /// </summary>
        private readonly object mSyncLock = new object();
    }
}
