/*
 * Walks the cache tree breadth-first with a queue and deletes every .tmp file last written before
 * the grace period, returning how many were removed.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    public static class DeleteCacheTmpFiles
    {
        public static int Delete(string cachePath, TimeSpan tmpFileGracePeriod)
        {
            int filesDeleted = 0;

            if (!Directory.Exists(cachePath))
                return filesDeleted;

            // Both this deadline and the file times are in UTC, so local time zone changes do not
            // affect the comparison.
            DateTime deadline = DateTime.UtcNow.Subtract(tmpFileGracePeriod);
            Queue<string> queue = new Queue<string>();
            queue.Enqueue(cachePath);

            while (queue.Count > 0)
            {
                string path = queue.Dequeue();

                foreach (var folder in Directory.GetDirectories(path))
                {
                    queue.Enqueue(folder);
                }

                foreach (var file in Directory.GetFiles(path, "*.tmp"))
                {
                    // Example: with a one-hour grace period, a file written ten minutes ago is
                    // newer than the deadline and is kept.
                    if (File.GetLastWriteTimeUtc(file) > deadline)
                        continue;

                    if (TryDeleteFile(file))
                        filesDeleted++;
                }
            }

            return filesDeleted;
        }

        private static bool TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                // A file that vanished while being deleted is counted as deleted.
                if (!File.Exists(path))
                {
                    mLog.DebugFormat("File {0} cannot be deleted because it no longer exists.", path);
                    return true;
                }

                mLog.DebugFormat("File {0} cannot be deleted. Error:{1}", path, ex.Message);
                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");
    }
}
