using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    /// <summary>
    /// Evicts the least recently used revisions when the cache passes its maximum size or the
    /// disk runs low on space, and deletes leftover temporary files, each on its own period.
    /// </summary>
    public class AutoCleanCacheContent : IDisposable
    {
        public interface INotifyCacheEvents
        {
            void CacheTooBigCleanupTriggered(ulong maxCacheSizeInBytes, ulong bytesToBeEvicted);

            void DiskSpaceTooLowCleanupTriggered(ulong freeDiskSpaceInBytes, ulong bytesToBeEvicted);
        }

        AutoCleanCacheContent(
            string cachePath,
            ulong maxSizeInBytes,
            int freePercentageIfTooBig,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan tmpFileGracePeriod,
            INotifyCacheEvents notifyEvents,
            ILock cleanLock,
            FileMutex fileMutex)
        {
            mCachePath = cachePath;
            mMaxSizeInBytes = maxSizeInBytes;
            mFreePercentageIfTooBig = freePercentageIfTooBig;
            mLruPath = lruPath;
            mLru = lru;
            mTmpFileGracePeriod = tmpFileGracePeriod;
            mNotifyEvents = notifyEvents;
            mCleanLock = cleanLock;
            mFileMutex = fileMutex;
        }

        /// <summary>
        /// The size and disk checks first run after one period; leftover temporary files are
        /// deleted at once, then every deleteTmpFilesPeriod. The file mutex, when given, keeps
        /// other processes sharing the cache folder from writing the LRU file at the same time.
        /// </summary>
        public static AutoCleanCacheContent StartNewNotifyEvents(
            string cachePath,
            ulong maxSizeInBytes,
            int freePercentageIfTooBig,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan sizeLimitCleanPeriod,
            TimeSpan outOfDiskCleanPeriod,
            TimeSpan deleteTmpFilesPeriod,
            TimeSpan tmpFileGracePeriod,
            INotifyCacheEvents notifyEvents,
            ILock cleanLock,
            FileMutex fileMutex)
        {
            AutoCleanCacheContent result = new AutoCleanCacheContent(
                cachePath,
                maxSizeInBytes,
                freePercentageIfTooBig,
                lruPath,
                lru,
                tmpFileGracePeriod,
                notifyEvents,
                cleanLock,
                fileMutex);

            result.mTimers.Add(new Timer(
                result.CleanIfTooBig, null, sizeLimitCleanPeriod, sizeLimitCleanPeriod));
            result.mTimers.Add(new Timer(
                result.CleanIfDiskSpaceTooLow, null, outOfDiskCleanPeriod, outOfDiskCleanPeriod));
            result.mTimers.Add(new Timer(
                result.DeleteTmpFiles, null, TimeSpan.Zero, deleteTmpFilesPeriod));
            return result;
        }

        /// <summary>
        /// Once Dispose returns no cleaning is running and none starts.
        /// </summary>
        public void Dispose()
        {
            mCleanLock.Acquire();
            try
            {
                mbDisposed = true;
                foreach (Timer timer in mTimers)
                    timer.Dispose();
            }
            finally
            {
                mCleanLock.Release();
            }
        }

        /// <summary>
        /// Evicts down to (100 - freePercentageIfTooBig)% of the maximum size, so a cache that
        /// keeps growing is not cleaned on every period.
        /// </summary>
        void CleanIfTooBig(object state)
        {
            Run(() =>
            {
                ulong totalSizeInBytes = mLru.GetTotalSizeInBytes();
                if (totalSizeInBytes <= mMaxSizeInBytes)
                    return;

                ulong targetSizeInBytes =
                    mMaxSizeInBytes - mMaxSizeInBytes * (ulong)mFreePercentageIfTooBig / 100;
                ulong bytesToBeEvicted = totalSizeInBytes - targetSizeInBytes;

                mLog.InfoFormat("The cache takes {0} bytes, over its maximum of {1}. Evicting {2} bytes.",
                    totalSizeInBytes, mMaxSizeInBytes, bytesToBeEvicted);

                mNotifyEvents.CacheTooBigCleanupTriggered(mMaxSizeInBytes, bytesToBeEvicted);
                Evict(bytesToBeEvicted);
            });
        }

        /// <summary>
        /// Evicts what the free space lacks to reach MIN_FREE_DISK_SPACE_PERCENTAGE of the drive,
        /// at most the whole cache.
        /// </summary>
        void CleanIfDiskSpaceTooLow(object state)
        {
            Run(() =>
            {
                DriveInfo drive = new DriveInfo(mCachePath);
                ulong freeDiskSpaceInBytes = (ulong)drive.AvailableFreeSpace;
                ulong minFreeDiskSpaceInBytes =
                    (ulong)drive.TotalSize * MIN_FREE_DISK_SPACE_PERCENTAGE / 100;

                if (freeDiskSpaceInBytes >= minFreeDiskSpaceInBytes)
                    return;

                ulong bytesToBeEvicted = Math.Min(
                    minFreeDiskSpaceInBytes - freeDiskSpaceInBytes,
                    mLru.GetTotalSizeInBytes());

                if (bytesToBeEvicted == 0)
                    return;

                mLog.InfoFormat("Only {0} bytes free on the cache drive. Evicting {1} bytes.",
                    freeDiskSpaceInBytes, bytesToBeEvicted);

                mNotifyEvents.DiskSpaceTooLowCleanupTriggered(freeDiskSpaceInBytes, bytesToBeEvicted);
                Evict(bytesToBeEvicted);
            });
        }

        void DeleteTmpFiles(object state)
        {
            Run(() =>
            {
                int deleted = DeleteCacheTmpFiles.Delete(mCachePath, mTmpFileGracePeriod);
                mLog.InfoFormat("{0} leftover tmp files deleted from {1}", deleted, mCachePath);
            });
        }

        /// <summary>
        /// The least recently used first. A revision used again since the entries were read is
        /// kept, and so is one whose file cannot be deleted now.
        /// </summary>
        void Evict(ulong bytesToBeEvicted)
        {
            ulong evictedBytes = 0;

            foreach (ProxyLeastRecentlyUsed.Entry entry in mLru.GetEntries())
            {
                if (evictedBytes >= bytesToBeEvicted)
                    break;

                if (!mLru.Remove(entry))
                    continue;

                string path = CacheRevisionPath.GetFullPathToRead(
                    CacheRepositoryPath.Get(entry.Server, entry.RepId, mCachePath),
                    entry.RevId,
                    entry.Segment);

                try
                {
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    mLog.DebugFormat("File {0} cannot be evicted. Error:{1}", path, ex.Message);
                    mLru.Use(entry.Server, entry.RepId, entry.RevId, entry.Segment,
                        entry.LastUtcUse, entry.SizeInBytes);
                    continue;
                }

                evictedBytes += entry.SizeInBytes;
            }

            mLog.InfoFormat("{0} bytes evicted from the cache", evictedBytes);

            if (mFileMutex != null)
                mFileMutex.WaitOne();

            try
            {
                StoreProxyLeastRecentlyUsed.ToDisk(mLruPath, mLru);
            }
            finally
            {
                if (mFileMutex != null)
                    mFileMutex.Release();
            }
        }

        /// <summary>
        /// The cleanings never overlap. Errors are logged, and the next period tries again.
        /// </summary>
        void Run(Action clean)
        {
            mCleanLock.Acquire();
            try
            {
                if (mbDisposed)
                    return;

                clean();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error cleaning the cache {0}: {1}", mCachePath, ex.Message);
            }
            finally
            {
                mCleanLock.Release();
            }
        }

        bool mbDisposed;

        readonly List<Timer> mTimers = new List<Timer>();
        readonly string mCachePath;
        readonly ulong mMaxSizeInBytes;
        readonly int mFreePercentageIfTooBig;
        readonly string mLruPath;
        readonly ProxyLeastRecentlyUsed mLru;
        readonly TimeSpan mTmpFileGracePeriod;
        readonly INotifyCacheEvents mNotifyEvents;
        readonly ILock mCleanLock;
        readonly FileMutex mFileMutex;

        const ulong MIN_FREE_DISK_SPACE_PERCENTAGE = 5;

        static readonly ILog mLog = LogManager.GetLogger("Proxy");
    }
}
