// Stand-in for the client library's downloader: requests queued per repository, then fetched from
// the server on the number of threads asked for, each into a temporary file moved into place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Download
{
    public interface IDownloadActions
    {
        void AddMissingFilesToDownload(int missingFilesToDownloadCount);
        void AdjustFileAttributes(DownloadFileInfo info);
        void AfterFilesDownloaded(RepositoryInfo repInfo, IList<DownloadFileInfo> data);
        void BeforeBigFileSegmentDownloaded(RepositorySpec repSpec, DownloadFileInfo fileInfo);
        void BeforeFilesDownloaded(RepositoryInfo repInfo, DownloadFileInfo[] data);
        void UpdateDownloadedProgress(int size);
        bool IsCanceled();
    }

    public class DownloadQueue
    {
        internal DownloadQueue(
            RepositorySpec repSpec, IItemHandler itemHandler, IDownloadActions actions, string tmpDir)
        {
            mRepSpec = repSpec;
            mItemHandler = itemHandler;
            mActions = actions;
            mTmpDir = tmpDir;
        }

        internal void Add(DownloadFileInfo info)
        {
            mFiles.Add(info);
        }

        // A file that fails stays not correct and the others go on; cancelling skips what is left.
        internal void Run(int threadsCount)
        {
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(mRepSpec);
            DownloadFileInfo[] files = mFiles.ToArray();
            mActions.BeforeFilesDownloaded(repInfo, files);

            Parallel.ForEach(files, new ParallelOptions() { MaxDegreeOfParallelism = Math.Max(1, threadsCount) },
                info =>
                {
                    if (mActions.IsCanceled())
                        return;

                    string tmpFile = Path.Combine(
                        mTmpDir ?? Path.GetDirectoryName(info.LocalPath),
                        Path.GetFileName(info.LocalPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
                    try
                    {
                        mItemHandler.GetRevisionData(info.RevInfo.RepId ?? repInfo.Id, info.RevInfo, tmpFile);
                        if (File.Exists(info.LocalPath))
                            File.Delete(info.LocalPath);
                        File.Move(tmpFile, info.LocalPath);
                        if (info.SetReadOnly)
                            File.SetAttributes(info.LocalPath, FileAttributes.ReadOnly);

                        info.IsCorrect = true;
                        mActions.AdjustFileAttributes(info);
                        mActions.UpdateDownloadedProgress((int)info.RevInfo.Size);
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat("Cannot download revision {0} to '{1}': {2}",
                            info.RevInfo.Id, info.LocalPath, ex.Message);
                        if (File.Exists(tmpFile))
                            File.Delete(tmpFile);
                    }
                });

            mActions.AfterFilesDownloaded(repInfo, files);
        }

        readonly RepositorySpec mRepSpec;
        readonly IItemHandler mItemHandler;
        readonly IDownloadActions mActions;
        readonly string mTmpDir;
        readonly List<DownloadFileInfo> mFiles = new List<DownloadFileInfo>();

        static readonly ILog mLog = LogManager.GetLogger("FileDownloader");
    }

    public static class DownloadQueueBuilder
    {
        public static DownloadQueue BuildDownloadQueue(
            RepositorySpec repSpec, IItemHandler itemHandler, IDownloadActions actions, string tmpDir)
        {
            return new DownloadQueue(repSpec, itemHandler, actions, tmpDir);
        }
    }

    public class FileDownloader
    {
        public FileDownloader(short threadsCount, bool noCache)
        {
            mThreadsCount = threadsCount;
        }

        public void Download(IItemHandler itemHandler, RepositorySpec repSpec, RevisionInfo revInfo, string outputFile)
        {
            Download(itemHandler, repSpec, new DownloadFileInfo(repSpec, revInfo, false, outputFile, false));
        }

        public void Download(IItemHandler itemHandler, RepositorySpec repSpec, DownloadFileInfo fileInfo)
        {
            lock (mQueues)
            {
                DownloadQueue queue;
                if (!mQueues.TryGetValue(repSpec, out queue))
                {
                    queue = CreateQueue(itemHandler, repSpec);
                    mQueues[repSpec] = queue;
                }
                queue.Add(fileInfo);
            }
        }

        // Returns once every queued file is fetched, failed or cancelled.
        public void DownloadAll()
        {
            List<DownloadQueue> queues;
            lock (mQueues)
            {
                queues = mQueues.Values.ToList();
                mQueues.Clear();
            }

            foreach (DownloadQueue queue in queues)
                queue.Run(mThreadsCount);
        }

        protected virtual DownloadQueue CreateQueue(IItemHandler itemHandler, RepositorySpec repSpec)
        {
            return DownloadQueueBuilder.BuildDownloadQueue(
                repSpec, itemHandler, new NoActions(), mRequestExternalDataPath);
        }

        // The folder for content on its way; null puts it next to each output file.
        protected string mRequestExternalDataPath;

        readonly short mThreadsCount;
        readonly Dictionary<RepositorySpec, DownloadQueue> mQueues = new Dictionary<RepositorySpec, DownloadQueue>();

        class NoActions : IDownloadActions
        {
            public void AddMissingFilesToDownload(int missingFilesToDownloadCount) { }
            public void AdjustFileAttributes(DownloadFileInfo info) { }
            public void AfterFilesDownloaded(RepositoryInfo repInfo, IList<DownloadFileInfo> data) { }
            public void BeforeBigFileSegmentDownloaded(RepositorySpec repSpec, DownloadFileInfo fileInfo) { }
            public void BeforeFilesDownloaded(RepositoryInfo repInfo, DownloadFileInfo[] data) { }
            public void UpdateDownloadedProgress(int size) { }
            public bool IsCanceled() { return false; }
        }
    }

    public class ItemHandlerCache
    {
        public IItemHandler Get(string server)
        {
            lock (mHandlers)
            {
                IItemHandler result;
                if (!mHandlers.TryGetValue(server, out result))
                {
                    result = CmConnection.Get().GetItemHandler(server);
                    mHandlers[server] = result;
                }
                return result;
            }
        }

        readonly Dictionary<string, IItemHandler> mHandlers = new Dictionary<string, IItemHandler>();
    }
}
