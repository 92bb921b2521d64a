/*
 * Loads the stored LRU data into lru on a thread-pool task and returns immediately; failures are
 * only logged, so the caller is never told whether loading worked.
 */
using Codice.CM.Common;
using Codice.LogWrapper;
using System.Threading.Tasks;

namespace Codice.CM.PlasticCacheServer
{
    internal static class LoadLruCacheFromDisk
    {
        internal static void Run(string lruPath, ProxyLeastRecentlyUsed lru)
        {
            Task.Run(() =>
            {
                try
                {
                    StoreProxyLeastRecentlyUsed.FromDisk(lruPath, lru);
                }
                catch (System.Exception ex)
                {
                    mLog.ErrorFormat("Error loading Lru from disk: {0}", ex.Message);
                }
            });
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");
    }
}
