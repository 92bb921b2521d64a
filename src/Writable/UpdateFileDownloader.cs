/*
 * Downloads revisions into the shared file cache, building on the FileDownloader base class and
 * exposed through IUpdateFileDownloader. SwitchUpdateStrategy calls Download for each file and
 * then DownloadAll. Each call picks the item handler for the revision's server from an
 * ItemHandlerCache. The nested actions object does two jobs. After a batch is downloaded, it marks
 * each correct revision as used in the FileCache. It also holds the cancel flag that it reports
 * through IsCanceled.
 */
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Update;

using PlasticFs.Writable.SharedCache;

namespace PlasticFs.Writable
{
    internal class UpdateFileDownloader : FileDownloader, IUpdateFileDownloader
    {
        internal UpdateFileDownloader(
            FileCache fileCache,
            short downloaderThreadsCount,
            CancellationToken token) : base(downloaderThreadsCount, false)
        {
            mActions = new UpdateFileDownloaderActions(fileCache);

            // Cancelling the token only sets the actions' flag, just as CancelDownload does
            // directly.
            token.Register(mActions.Cancel);
        }

        void IUpdateFileDownloader.Download(
            RepositorySpec repSpec, RevisionInfo revInfo, string outputFile)
        {
            Download(mItemHandlerCache.Get(repSpec.Server), repSpec, revInfo, outputFile);
        }

        void IUpdateFileDownloader.Download(DownloadFileInfo fileInfo)
        {
            Download(mItemHandlerCache.Get(fileInfo.RepSpec.Server), fileInfo.RepSpec, fileInfo);
        }

        void IUpdateFileDownloader.DownloadAll()
        {
            DownloadAll();
        }

        void IUpdateFileDownloader.CancelDownload()
        {
            mActions.Cancel();
        }

        protected override DownloadQueue CreateQueue(
            IItemHandler itemHandler, RepositorySpec repSpec)
        {
            // Every queue gets the same actions object, so cancellation and the mark-as-used step
            // apply to all servers' queues.
            return DownloadQueueBuilder.BuildDownloadQueue(
                repSpec, itemHandler, mActions, mRequestExternalDataPath);
        }

        class UpdateFileDownloaderActions : IDownloadActions
        {
            internal UpdateFileDownloaderActions(FileCache fileCache)
            {
                mFileCache = fileCache;
            }

            void IDownloadActions.AddMissingFilesToDownload(int missingFilesToDownloadCount)
            {
            }

            void IDownloadActions.AdjustFileAttributes(DownloadFileInfo info)
            {
            }

            void IDownloadActions.AfterFilesDownloaded(
                RepositoryInfo repInfo, IList<DownloadFileInfo> data)
            {
                // One timestamp is taken for the whole batch, so all revisions in it are marked
                // with the same UTC time.
                System.DateTime now = System.DateTime.UtcNow;

                foreach(DownloadFileInfo info in data)
                {
                    // Files not flagged as correct are left unmarked.
                    if (info.IsCorrect)
                        mFileCache.MarkRevisionAsUsed(repInfo.Server, info.RevInfo, now);
                }
            }

            void IDownloadActions.BeforeBigFileSegmentDownloaded(
                RepositorySpec repSpec, DownloadFileInfo fileInfo)
            {
            }

            void IDownloadActions.BeforeFilesDownloaded(
                RepositoryInfo repInfo, DownloadFileInfo[] data)
            {
            }

            void IDownloadActions.UpdateDownloadedProgress(int size)
            {
            }

            public void Cancel()
            {
                mbIsCanceled = true;
            }

            bool IDownloadActions.IsCanceled()
            {
                return mbIsCanceled;
            }

            /// <summary>
            /// Cancel may run on the token's callback thread while IsCanceled is read elsewhere, so
            /// the flag is volatile.
            /// </summary>
            volatile bool mbIsCanceled;
            readonly FileCache mFileCache;
        }

        readonly UpdateFileDownloaderActions mActions;
        readonly ItemHandlerCache mItemHandlerCache = new ItemHandlerCache();
    }
}
