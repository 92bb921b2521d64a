/*
 * Rebuilds the least-recently-used index by walking a cache directory tree and registering every
 * revision file it finds. The expected layout is root, server folder, an optional extra folder
 * level, repository folder named by a repository id, two-character revision folder, then revision
 * files. Build first reads a timestamp file in the root and skips the walk if the previous rebuild
 * is newer than the given interval. Otherwise WalkServer, WalkRepo and WalkFiles descend in turn
 * and pass each file's server, repository, revision, segment and size to lru.Use. The timestamp is
 * written only after the walk finishes, so a walk that throws leaves the old timestamp in place.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    public static class BuildLeastRecentlyUsedFromDisk
    {
        private static class LastRun
        {
            internal static DateTime Get(string path)
            {
                // A missing or unparseable file yields DateTime.MinValue, so the elapsed-time
                // check in Build passes and a walk runs.
                if (!File.Exists(path))
                    return DateTime.MinValue;

                if (DateTime.TryParse(File.ReadAllText(path), out DateTime result))
                    return result;

                return DateTime.MinValue;
            }

            internal static void Save(string path, DateTime now)
            {
                // Seconds are dropped, so the stored time can be up to a minute earlier than the
                // real run.
                File.WriteAllText(path, now.ToString("yyyy-MM-dd HH:mm"));
            }
        }

        public static void Build(
            ProxyLeastRecentlyUsed lru,
            string path,
            TimeSpan minElapsedTimeSincePreviousRebuild)
        {
            // TickCount is in milliseconds; subtracting this start value gives the elapsed time
            // logged below.
            var sw = Environment.TickCount;
            mLog.InfoFormat("Walking the disk to build the LRU (least recently used). {0}", path);

            DateTime lastRun = LastRun.Get(Path.Combine(path, LAST_RUN_FILE_NAME));

            // Example: with a one-hour interval and a last run 30 minutes ago, the difference is
            // 30 minutes, below the interval, so the walk is skipped.
            if (DateTime.Now - lastRun < minElapsedTimeSincePreviousRebuild)
            {
                mLog.InfoFormat("Last LRU rebuild from disk happened less than {0}. Skipping. {1}",
                    minElapsedTimeSincePreviousRebuild,
                    lastRun);
                return;
            }

            // Each top-level directory is a server folder; the protocol starts empty, and the
            // timestamp file is skipped because only directories are listed.
            foreach (var server in Directory.GetDirectories(path))
            {
                WalkServer(lru, string.Empty, server);
            }

            mLog.InfoFormat("Disk walk completed in {0} ms. {1:f2} Gb in total ({2} entries)",
                Environment.TickCount - sw,
                lru.GetTotalSizeInBytes() / 1024f / 1024 / 1024,
                lru.GetEntries().Count);

            LastRun.Save(Path.Combine(path, LAST_RUN_FILE_NAME), DateTime.Now);
        }

        static void WalkServer(ProxyLeastRecentlyUsed lru, string protocol, string path)
        {
            foreach (var repoPath in Directory.GetDirectories(path))
            {
                RepId repId = RepIdFromString.Get(Path.GetFileName(repoPath));

                // A folder name that is not a repository id is treated as another level: the
                // current folder's name becomes the protocol. For root/A/B/5, B is not an id, so
                // the recursion walks B with protocol "A", and repository 5 gets server
                // ConvertToServer("A", "B").
                if (repId.Equals(RepId.Invalid))
                {
                    WalkServer(lru, Path.GetFileName(path), repoPath);
                    continue;
                }

                string server = ConvertToServer(protocol, Path.GetFileName(path));

                // A null result means the protocol folder name held no dash, so its repositories
                // are not added.
                if (string.IsNullOrEmpty(server))
                    continue;

                WalkRepo(lru, server, repId, repoPath);
            }
        }

        static void WalkRepo(ProxyLeastRecentlyUsed lru, string server, RepId repId, string path)
        {
            foreach (var folder in Directory.GetDirectories(path))
            {
                // Each revision folder's name is passed along so WalkFiles can keep only files
                // whose names start with it.
                WalkFiles(lru, server, repId, Path.GetFileName(folder), folder);
            }
        }

        static void WalkFiles(
            ProxyLeastRecentlyUsed lru,
            string server,
            RepId repId,
            string dirname,
            string path)
        {
            foreach (var filePath in Directory.GetFiles(path))
            {
                string fileName = Path.GetFileName(filePath);

                // Revision files are named after their own folder prefix, as CacheRevisionPath
                // lays them out; other files are ignored.
                if (!fileName.StartsWith(dirname))
                    continue;

                if (!RevIdAndSegmentFromString.TryGet(fileName, out uint revId, out uint segment))
                    continue;

                lru.Use(
                    server,
                    repId,
                    revId,
                    segment,
                    DateTime.MinValue,
                    SafeGetSize(filePath));
            }
        }

        /// <summary>
        /// Returns 0 instead of throwing when the size cannot be read, for example if the file is
        /// removed between listing and this call.
        /// </summary>
        static ulong SafeGetSize(string path)
        {
            try
            {
                return (ulong)new FileInfo(path).Length;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Public pass-through to the private name parser.
        /// </summary>
        public static bool TestExtractRevIdAndSegment(string name, out uint revId, out uint segment)
        {
            return RevIdAndSegmentFromString.TryGet(name, out revId, out segment);
        }

        /// <summary>
        /// Public pass-through to the private ConvertToServer.
        /// </summary>
        public static string TestConvertToServer(string protocol, string server)
        {
            return ConvertToServer(protocol, server);
        }

        static string ConvertToServer(string protocol, string server)
        {
            if (!string.IsNullOrEmpty(protocol))
            {
                protocol = protocol.Replace('-', ':');

                if (protocol.IndexOf(':') < 0)
                    return null;
            }

            server = server.Replace('-', ':').Replace('#', '@');

            if (!string.IsNullOrEmpty(protocol))
                return protocol + "//" + server;

            return server;
        }

        const string LAST_RUN_FILE_NAME = "proxy-last-cache-walk.dat";

        static readonly ILog mLog = LogManager.GetLogger("LRU");
    }
}
