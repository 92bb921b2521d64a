/*
 * Persists the proxy cache's LRU bookkeeping as a text file with one pipe-separated line per
 * entry: server, repository id, revision id, segment, size in bytes and last use time in the
 * round-trip "o" format. ToDisk replaces the file with the current entries of the given lru.
 * FromDisk replays each line into the lru through Use and skips any line with fewer than six
 * fields or with a field that does not parse. Both methods log the elapsed milliseconds, the entry
 * count and the total size in gigabytes.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    public static class StoreProxyLeastRecentlyUsed
    {
        public static void ToDisk(string path, ProxyLeastRecentlyUsed lru)
        {
            mLog.InfoFormat("Save LRU to {0}", path);

            int iStart = Environment.TickCount;

            if (File.Exists(path))
                File.Delete(path);

            using (StreamWriter sw = new StreamWriter(path))
            {
                foreach (ProxyLeastRecentlyUsed.Entry entry in lru.GetEntries())
                {
                    sw.WriteLine(
                        entry.Server + "|" +
                        entry.RepId.ToString() + "|" +
                        entry.RevId + "|" +
                        entry.Segment + "|" +
                        entry.SizeInBytes + "|" +
                        entry.LastUtcUse.ToString("o"));
                }
            }

            // The size is divided by 1024 three times, so 2147483648 bytes is logged as 2.00.
            mLog.InfoFormat(
                "LRU info saved in {0} ms. {1} entries. {2:f2} Gb total in cache",
                Environment.TickCount - iStart,
                lru.GetEntries().Count,
                lru.GetTotalSizeInBytes() / 1024f / 1024f / 1024f);
        }

        public static void FromDisk(string path, ProxyLeastRecentlyUsed lru)
        {
            mLog.InfoFormat("Load LRU info from {0}", path);

            int iStart = Environment.TickCount;

            try
            {
                // A missing file leaves lru untouched, but the finally block still logs its
                // current counts.
                if (!File.Exists(path))
                    return;

                using (StreamReader sr = new StreamReader(path))
                {
                    string sLine;
                    while ((sLine = sr.ReadLine()) != null)
                    {
                        string[] aEntry = sLine.Split('|');

                        // Fields past the sixth are ignored, so only shorter lines are dropped.
                        if (aEntry.Length < 6)
                            continue;

                        string sServer = aEntry[0];

                        Codice.CM.Common.RepId repId = Codice.CM.Server.RepIdFromString.Get(aEntry[1]);
                        if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                            continue;

                        if (!long.TryParse(aEntry[2], out long revisionId))
                            continue;

                        if (!ulong.TryParse(aEntry[3], out ulong segment))
                            continue;

                        if (!ulong.TryParse(aEntry[4], out ulong sizeInBytes))
                            continue;

                        // RoundtripKind keeps the DateTimeKind that the "o" format wrote, so a
                        // value ending in Z loads as UTC.
                        if (!DateTime.TryParse(
                                aEntry[5],
                                System.Globalization.DateTimeFormatInfo.CurrentInfo,
                                System.Globalization.DateTimeStyles.RoundtripKind,
                                out DateTime lastUtcUse))
                            continue;

                        // Use takes the last use time before the size, which is the reverse of
                        // their order in the file.
                        lru.Use(
                            sServer,
                            repId,
                            revisionId,
                            segment,
                            lastUtcUse,
                            sizeInBytes);
                    }
                }
            }
            finally
            {
                mLog.InfoFormat(
                    "LRU info loaded in {0} ms. {1} entries. {2:f2} Gb total in cache",
                    Environment.TickCount - iStart,
                    lru.GetEntries().Count,
                    lru.GetTotalSizeInBytes() / 1024f / 1024f / 1024f);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");
    }
}
