using System;
using System.Threading;

using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    /// <summary>
    /// Saves the LRU to disk every period, and a last time on Dispose.
    /// </summary>
    public class AutoSaveStoreProxyLeastRecentlyUsed : IDisposable
    {
        AutoSaveStoreProxyLeastRecentlyUsed(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            ILock saveLock,
            FileMutex fileMutex)
        {
            mLruPath = lruPath;
            mLru = lru;
            mSaveLock = saveLock;
            mFileMutex = fileMutex;
        }

        /// <summary>
        /// The file mutex, when given, keeps other processes sharing the cache folder from
        /// writing the LRU file at the same time.
        /// </summary>
        public static AutoSaveStoreProxyLeastRecentlyUsed StartNew(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan autoSavePeriod,
            ILock saveLock,
            FileMutex fileMutex)
        {
            AutoSaveStoreProxyLeastRecentlyUsed result = new AutoSaveStoreProxyLeastRecentlyUsed(
                lruPath, lru, saveLock, fileMutex);
            result.mTimer = new Timer(result.Save, null, autoSavePeriod, autoSavePeriod);
            return result;
        }

        /// <summary>
        /// Once Dispose returns no save is running and none starts.
        /// </summary>
        public void Dispose()
        {
            mSaveLock.Acquire();
            try
            {
                mbDisposed = true;
                mTimer.Dispose();
                SaveUnderLock();
            }
            finally
            {
                mSaveLock.Release();
            }
        }

        void Save(object state)
        {
            mSaveLock.Acquire();
            try
            {
                if (mbDisposed)
                    return;

                SaveUnderLock();
            }
            finally
            {
                mSaveLock.Release();
            }
        }

        /// <summary>
        /// Errors are logged, and the next period tries again.
        /// </summary>
        void SaveUnderLock()
        {
            try
            {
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
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error saving the LRU to {0}: {1}", mLruPath, ex.Message);
            }
        }

        Timer mTimer;
        bool mbDisposed;

        readonly string mLruPath;
        readonly ProxyLeastRecentlyUsed mLru;
        readonly ILock mSaveLock;
        readonly FileMutex mFileMutex;

        static readonly ILog mLog = LogManager.GetLogger("Proxy");
    }
}
