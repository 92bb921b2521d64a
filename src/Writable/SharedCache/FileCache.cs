using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace PlasticFs.Writable.SharedCache
{
    /// <summary>
    /// Local cache to save remote revisions in the user local.
    /// If the file is not cached, we download it to the user cache,
    /// otherwise we serve the cached one.
    /// Also initializes the automatic cleaner if the cache is too big, it cleans the unused items.
    /// </summary>
    internal class FileCache
    {
        internal interface IFileDownloader
        {
            void ChangeRepository(RepositorySpec newRepSpec, RepId newRepId);
            void Download(RepositorySpec repSpec, RevisionInfo revInfo, string outputFile);
            void Start();
            void Stop();
        }

        internal string BasePath { get { return mBasePath; } }

        FileCache(
            string cachePath,
            int maxSizeInGb,
            ProxyLeastRecentlyUsed lru,
            AutoSaveStoreProxyLeastRecentlyUsed autoSaveLru,
            AutoCleanCacheContent autoCleanCache,
            AutoRefreshProxyLeastRecentlyUsedFromDisk autoRefreshLru)
        {
            mBasePath = cachePath;
            mMaxSizeInGb = maxSizeInGb;
            mLru = lru;
            mAutoSaveLru = autoSaveLru;
            mAutoCleanCache = autoCleanCache;
            mAutoRefreshLru = autoRefreshLru;
        }

        /// <summary>
        /// Only the LRU is built here; the three background helpers stay null, so Dispose must not
        /// be called on an instance built this way.
        /// </summary>
        internal static FileCache BuildEmptyWithoutAutomatizationsForTesting(string cachePath)
        {
            return new FileCache(
                cachePath,
                0,
                new ProxyLeastRecentlyUsed(),
                autoSaveLru: null,
                autoCleanCache: null,
                autoRefreshLru: null);
        }

        /// <summary>
        /// Returns false instead of throwing when the cache directory or any background helper
        /// cannot be set up; the reason is logged and fileCache is set to null.
        /// </summary>
        internal static bool TryBuild(
            string sharedCachePath,
            int maxSizeInGb,
            int cacheFreePercentageIfTooBig,
            TimeSpan autoSavePeriod,
            TimeSpan sizeLimitCleanPeriod,
            TimeSpan outOfDiskCleanPeriod,
            TimeSpan rebuildFromDiskPeriod,
            IShowNotification showNotification,
            out FileCache fileCache)
        {
            try
            {
                fileCache = Build(
                    sharedCachePath,
                    maxSizeInGb,
                    cacheFreePercentageIfTooBig,
                    autoSavePeriod,
                    sizeLimitCleanPeriod,
                    outOfDiskCleanPeriod,
                    rebuildFromDiskPeriod,
                    showNotification);
                return true;
            }
            catch (Exception e)
            {
                // The inner exception message is appended because wrapper exceptions often carry
                // the useful cause there.
                string msg = e.Message;
                if (e.InnerException != null)
                    msg += " " + e.InnerException.Message;

                mLog.ErrorFormat("Could not build the shared cache: {0}", msg);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
            }

            fileCache = null;
            return false;
        }

        static FileCache Build(
            string sharedCachePath,
            int maxSizeInGb,
            int cacheFreePercentageIfTooBig,
            TimeSpan autoSavePeriod,
            TimeSpan sizeLimitCleanPeriod,
            TimeSpan outOfDiskCleanPeriod,
            TimeSpan rebuildFromDiskPeriod,
            IShowNotification showNotification)
        {
            Directory.CreateDirectory(sharedCachePath);
            ProxyLeastRecentlyUsed fileCacheLru = new ProxyLeastRecentlyUsed();
            string lruSerializedPath = Path.Combine(sharedCachePath, "proxy-lru.dat");

            // The LRU is filled from the saved file before the auto-save starts, so the first
            // periodic save cannot overwrite the saved state with an empty list.
            LoadLruCacheFromDisk.Run(lruSerializedPath, fileCacheLru);

            AutoSaveStoreProxyLeastRecentlyUsed autoSaveLru = AutoSaveStoreProxyLeastRecentlyUsed.StartNew(
                lruSerializedPath,
                fileCacheLru,
                autoSavePeriod,
                new StandardMemoryLock(),
                null);

            // Widened to ulong before multiplying so large values do not overflow int; e.g. 20 GB
            // gives 20 * 1024^3 = 21474836480 bytes.
            ulong maxSizeInBytes = ((ulong)maxSizeInGb) * 1024 * 1024 * 1024;

            AutoCleanCacheContent autoClean = AutoCleanCacheContent.StartNewNotifyEvents(
                sharedCachePath,
                maxSizeInBytes,
                cacheFreePercentageIfTooBig,
                lruSerializedPath,
                fileCacheLru,
                sizeLimitCleanPeriod,
                outOfDiskCleanPeriod,
                TimeSpan.FromHours(10),
                TimeSpan.FromHours(8),
                new NotifyCacheEvents(showNotification),
                new StandardMemoryLock(),
                null);

            AutoRefreshProxyLeastRecentlyUsedFromDisk autoRefreshLru =
                AutoRefreshProxyLeastRecentlyUsedFromDisk.StartNew(
                    sharedCachePath,
                    fileCacheLru,
                    TimeSpan.Zero,
                    rebuildFromDiskPeriod);

            return new FileCache(
                sharedCachePath,
                maxSizeInGb,
                fileCacheLru,
                autoSaveLru,
                autoClean,
                autoRefreshLru);
        }

        internal ulong GetTotalSizeInBytes()
        {
            return mLru.GetTotalSizeInBytes();
        }

        internal bool Contains(string server, RepId repId, long revId)
        {
            return mLru.Contains(server, repId, revId, 0);
        }

        /// <summary>
        /// Returns a filepath to the content of a given revision.
        /// If the revision was not in cache, it is downloaded first.
        /// The revision is also made most recently used.
        /// If the file is 0bytes, no download is needed (no need to create 0byte cache files)
        /// </summary>
        internal string GetFile(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string path,
            IFileDownloader fileDownloader,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            DateTime now = DateTime.UtcNow;
            string filePath = GetFilePath(repSpec.Server, revInfo);

            // The revision is marked as used before the existence check, so cache hits also
            // refresh its position and keep it from being evicted.
            MarkRevisionAsUsed(repSpec.Server, revInfo, now);
            if (recordItemAccess != null)
                recordItemAccess.RecordAccess(repSpec.Server, revInfo, now);

            // A file at the final path is always complete, because downloads land there only
            // through the move from the temporary file.
            if (File.Exists(filePath))
                return filePath;

            string dirPath = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);

            // when it is a 0byte file
            if (revInfo.Size == 0)
            {
                File.Create(filePath).Dispose();
                return filePath;
            }

            int beginTick = Environment.TickCount;

            /*
             * Writing to '<revisionPath>.tmp' avoids possible collisions when two
             * processes are downloading the same revision at the same time.
             * The actual problem on collision is because FileCache.Contains() returns true
             * but the file size is not the expected one.
             * We download into a temporal file and move it to the cache path at the end,
             * so we ensure that in case there are several processes downloading the
             * same revision the file will never be served partially
             */
            string tmpFilePath = CacheTmpFilePath.GetForRevision(filePath);
            try
            {
                fileDownloader.Download(repSpec, revInfo, tmpFilePath);
                MoveWithRetries(tmpFilePath, filePath, maxRetries:5);
            }
            catch (Exception e)
            {
                // The partial temporary file and the revision's use are removed so a failed
                // download leaves nothing behind, then the error is shown and rethrown to the caller.
                TryDeleteFile(tmpFilePath);
                mLru.Remove(new ProxyLeastRecentlyUsed.Entry(
                    repSpec.Server, revInfo.RepId, revInfo.Id, 0, (ulong)revInfo.Size, now));
                showNotification.ShowError(Localization.Get().GetString(
                    Localization.Name.CantOpenFileNotificationTitle), e.Message);
                throw;
            }
            finally
            {
                // Timing is recorded whether the download succeeds or fails.
                fsRequestStats.Add(PlasticFsMethods.Download,
                    Environment.TickCount - beginTick, DateTime.Now);
            }

            if (mLog.IsDebugEnabled())
            {
                mLog.DebugFormat("{0} ms download {1}",
                    Environment.TickCount - beginTick, path);
            }

            return filePath;
        }

        internal long MaxSizeInGb { get { return mMaxSizeInGb; } }

        internal void MarkRevisionAsUsed(
            string server,
            RevisionInfo revInfo,
            DateTime lastUse)
        {
            mLru.Use(
                server,
                revInfo.RepId,
                revInfo.Id,
                rowNumInBlock: 0,
                lastUse,
                (ulong)revInfo.Size);
        }

        /// <summary>
        /// The cache path is keyed by server, repository and revision id, so equal ids from
        /// different repositories never share a file.
        /// </summary>
        internal string GetFilePath(string server, RevisionInfo revInfo)
        {
            // CM can be located in an item, we should store it in the changeset
            long changesetId = revInfo.CheckedOut ?
                revInfo.ParentId :
                revInfo.Id;

            return CacheRevisionPath.GetFullPathToRead(
                CacheRepositoryPath.Get(server, revInfo.RepId, mBasePath),
                changesetId,
                segment: 0);
        }

        internal string GetRepositoryPath(string server, RepId repId)
        {
            return CacheRepositoryPath.Get(server, repId, mBasePath);
        }

        internal string GetRevisionFileNameAndFolderName(
            long revId,
            out string revFolderName)
        {
            string hexId = CacheRevisionPath.GetRevisionHexId(revId);
            revFolderName = CacheRevisionPath.GetFolderName(hexId);
            return CacheRevisionPath.GetFileName(hexId, 0);
        }

        internal void Dispose()
        {
            // Assumes the instance came from Build; the testing constructor leaves these fields
            // null.
            mAutoCleanCache.Dispose();
            mAutoRefreshLru.Dispose();
            mAutoSaveLru.Dispose();
        }

        static void TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch(Exception e)
            {
                mLog.DebugFormat(
                    "File '{0}' cannot be deleted. Error:{1}",
                    path, e.Message);
            }
        }

        /// <summary>
        /// Ends either with the source moved, or with the destination already present and the
        /// source deleted; throws if the source vanishes or every retry fails.
        /// </summary>
        static void MoveWithRetries(
            string srcPath,
            string dstPath,
            int maxRetries)
        {
            int retries = 0;

            // If another process has already placed the destination, the loop ends without moving
            // and the duplicate source is deleted below.
            while (!File.Exists(dstPath))
            {
                retries++;

                try
                {
                    File.Move(srcPath, dstPath);
                    return;
                }
                catch (Exception e)
                {
                    // A concurrent writer may have created the destination between the check and
                    // the move; that counts as success.
                    if (File.Exists(dstPath))
                        break;

                    /*
                     * With the shared-cache enabled, with some particular builds,
                     * the tests that check that all files can be read at the same time
                     * fail since some sporadic files are removed from the source path at
                     * the same time that this method is trying to move them and
                     * the file.Exists is returning TRUE.
                     */
                    if (!File.Exists(srcPath))
                    {
                        mLog.DebugFormat(
                            "File '{0}' cannot be moved to '{1}', because it no longer exist." +
                            "Error: {2}",
                            srcPath, dstPath, e.Message);
                        throw;
                    }

                    if (retries == maxRetries)
                    {
                        mLog.ErrorFormat(
                            "File '{0}' cannot be moved to '{1}' after {2} retries. Error: {3}",
                            srcPath, dstPath, maxRetries, e.Message);
                        throw;
                    }

                    // Quadratic backoff: waits of 20, 80, 180 and 320 ms before attempts 2 to 5,
                    // so at most 600 ms in total with maxRetries 5.
                    int retryInMs = retries * retries * 20;
                    mLog.DebugFormat("Attemp {0} to move file " +
                            "'{1}' to '{2}' fails. We will retry after {3}ms. Error: {4}",
                        retries, srcPath, dstPath, retryInMs, e.Message);

                    System.Threading.Thread.Sleep(retryInMs);
                }
            }

            mLog.DebugFormat("File '{0}' is not moved to '{1}', " +
                "because '{1}' already exist.", srcPath, dstPath);
            TryDeleteFile(srcPath);
        }

        /// <summary>
        /// Forwards cleanup events from the cleaner to the user notification service.
        /// </summary>
        class NotifyCacheEvents : AutoCleanCacheContent.INotifyCacheEvents
        {
            readonly IShowNotification mShowNotification;

            public NotifyCacheEvents(IShowNotification showNotification)
            {
                mShowNotification = showNotification;
            }

            void AutoCleanCacheContent.INotifyCacheEvents.CacheTooBigCleanupTriggered(
                ulong maxCacheSizeInBytes, ulong bytesToBeEvicted)
            {
                mShowNotification.ShowCacheCleanupTooBigNotification(maxCacheSizeInBytes, bytesToBeEvicted);
            }

            void AutoCleanCacheContent.INotifyCacheEvents.DiskSpaceTooLowCleanupTriggered(
                ulong freeDiskSpaceInBytes, ulong bytesToBeEvicted)
            {
                mShowNotification.ShowCacheCleanupLowDiskSpaceNotification(freeDiskSpaceInBytes, bytesToBeEvicted);
            }
        }

        readonly string mBasePath;
        readonly long mMaxSizeInGb;
        readonly ProxyLeastRecentlyUsed mLru;
        readonly AutoSaveStoreProxyLeastRecentlyUsed mAutoSaveLru;
        readonly AutoCleanCacheContent mAutoCleanCache;
        readonly AutoRefreshProxyLeastRecentlyUsedFromDisk mAutoRefreshLru;

        static readonly ILog mLog = LogManager.GetLogger("FileCache");
    }
}
