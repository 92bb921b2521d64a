using System;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    /// <summary>
    /// Rebuilds the LRU from the cache folders after dueTime and then every period, so files put
    /// in the cache by other processes or by hand are counted and can be evicted.
    /// </summary>
    public class AutoRefreshProxyLeastRecentlyUsedFromDisk : IDisposable
    {
        AutoRefreshProxyLeastRecentlyUsedFromDisk(
            string cachePath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan period)
        {
            mCachePath = cachePath;
            mLru = lru;
            mPeriod = period;
        }

        /// <summary>
        /// A rebuild is skipped while the last one, by this or an earlier run, is more recent
        /// than the period.
        /// </summary>
        public static AutoRefreshProxyLeastRecentlyUsedFromDisk StartNew(
            string cachePath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan dueTime,
            TimeSpan period)
        {
            AutoRefreshProxyLeastRecentlyUsedFromDisk result =
                new AutoRefreshProxyLeastRecentlyUsedFromDisk(cachePath, lru, period);
            result.mTimer = new Timer(result.Refresh, null, dueTime, period);
            return result;
        }

        /// <summary>
        /// Once Dispose returns no rebuild is running and none starts.
        /// </summary>
        public void Dispose()
        {
            lock (mSyncLock)
            {
                mbDisposed = true;
                mTimer.Dispose();
            }
        }

        /// <summary>
        /// Errors are logged, and the next period tries again.
        /// </summary>
        void Refresh(object state)
        {
            lock (mSyncLock)
            {
                if (mbDisposed)
                    return;

                try
                {
                    BuildLeastRecentlyUsedFromDisk.Build(mLru, mCachePath, mPeriod);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error building the LRU from {0}: {1}", mCachePath, ex.Message);
                }
            }
        }

        Timer mTimer;
        bool mbDisposed;

        readonly string mCachePath;
        readonly ProxyLeastRecentlyUsed mLru;
        readonly TimeSpan mPeriod;
        readonly object mSyncLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("LRU");
    }
}
