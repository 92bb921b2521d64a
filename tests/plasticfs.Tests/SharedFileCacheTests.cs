/*
 * Exercises FileCache through a fake downloader that counts its calls and a shared Notifications
 * sink, with each cache living in its own random temp folder. Open builds the cache with fixed
 * limits and a chosen rebuild interval and size-clean interval. GetFile asks the cache for a
 * revision, and Downloader.Download runs only on a miss. Tests that depend on background work poll
 * with WaitUntil before disposing the cache. xUnit builds a new instance per test and calls
 * Dispose afterwards, so no folder is shared between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Codice.CM.Common;
using PlasticFs.Writable;
using PlasticFs.Writable.SharedCache;
using Xunit;

namespace PlasticFs.Tests
{
    public class SharedFileCacheTests : IDisposable
    {
        [Fact]
        public void StoredRevisionIsServedAgainWithoutDownloading()
        {
            FileCache cache = Open(rebuild: TimeSpan.FromHours(1));
            RevisionInfo rev = Revision(10, 5);

            string first = GetFile(cache, rev);
            string second = GetFile(cache, rev);
            cache.Dispose();

            // The second call was served from disk: both calls return the same path, Downloads
            // stays 1, and the content is the five 'x' characters the fake wrote.
            Assert.Equal(first, second);
            Assert.Equal(1, mDownloader.Downloads);
            Assert.Equal(new string('x', 5), File.ReadAllText(second));
            Assert.True(cache.Contains(SERVER, rev.RepId, rev.Id));
            // After a download has been stored, no .tmp file remains in any subfolder.
            Assert.Empty(Directory.GetFiles(mPath, "*.tmp", SearchOption.AllDirectories));
        }

        [Fact]
        public void ReopenedCacheEvictsLeastRecentlyUsedPastMaxSizeAndNotifies()
        {
            FileCache cache = Open(rebuild: TimeSpan.FromHours(1));
            // Four 300 MiB revisions total 1200 MiB. Reading revs[0] again on the next line makes
            // it the most recently used, so the least recently used order is 1, 2, 3, 0.
            RevisionInfo[] revs = { Revision(1, MB300), Revision(2, MB300), Revision(3, MB300), Revision(4, MB300) };
            string[] paths = Array.ConvertAll(revs, rev => GetFile(cache, rev));
            GetFile(cache, revs[0]);
            // Once the start's disk walk is done, the reopened cache loads its saved order alone.
            WaitUntil(() => File.Exists(Path.Combine(mPath, "proxy-last-cache-walk.dat")));
            cache.Dispose();

            // The 50 ms size-limit clean makes eviction run soon after reopening, which lets
            // WaitUntil see its notification.
            cache = Open(rebuild: TimeSpan.FromHours(1), sizeLimitClean: TimeSpan.FromMilliseconds(50));
            WaitUntil(() => mNotifications.All() != "");
            cache.Dispose();

            // Each shown notification pairs 1 GiB with 1200 MiB minus 768 MiB, which is 432 MiB.
            // Evicting revs[1] and revs[2] leaves 600 MiB, which is under 768 MiB. Evicting only
            // revs[1] would leave 900 MiB.
            Assert.All(mNotifications.Shown, shown => Assert.Equal(
                "cachebig: " + (1UL << 30) + " | " + (4 * MB300 - (3UL << 28)), shown));
            Assert.False(File.Exists(paths[1]));
            Assert.False(File.Exists(paths[2]));
            Assert.True(File.Exists(paths[3]));
            Assert.True(File.Exists(paths[0]));
            Assert.Equal(2 * MB300, cache.GetTotalSizeInBytes());
        }

        [Fact]
        public void CacheFolderFilledByHandIsPickedUpByTheRebuild()
        {
            string revFolder = Path.Combine(mPath, "localhost-8087", "7", "1A");
            Directory.CreateDirectory(revFolder);
            // Only the file named like a revision is counted, so the expected total is its 3 bytes
            // and not 9.
            File.WriteAllText(Path.Combine(revFolder, "1A3F-0"), "abc");
            File.WriteAllText(Path.Combine(revFolder, "notarevision"), "abcdef");

            FileCache cache = Open(rebuild: TimeSpan.FromMilliseconds(50));
            // The 50 ms rebuild makes the walk run soon. The hand-written file must then show up
            // as revision 0x1A3F of repository 7 on localhost:8087.
            WaitUntil(() => cache.Contains(SERVER, new RepId(7), 0x1A3F));
            cache.Dispose();

            Assert.Equal(3UL, cache.GetTotalSizeInBytes());
        }

        [Fact]
        public void LeftoverTmpFilesAreDeleted()
        {
            string revFolder = Path.Combine(mPath, "localhost-8087", "7", "1A");
            Directory.CreateDirectory(revFolder);
            string leftover = Path.Combine(revFolder, "1A3F-0.tmp");
            string downloading = Path.Combine(revFolder, "1A40-0.tmp");
            File.WriteAllText(leftover, "abc");
            // Dated a day back, this .tmp is treated as left over and deleted, while the one
            // written just now must survive the wait.
            File.SetLastWriteTimeUtc(leftover, DateTime.UtcNow.AddDays(-1));
            File.WriteAllText(downloading, "abc");

            FileCache cache = Open(rebuild: TimeSpan.FromHours(1));
            WaitUntil(() => !File.Exists(leftover));
            cache.Dispose();

            Assert.True(File.Exists(downloading));
        }

        FileCache Open(TimeSpan rebuild, TimeSpan? sizeLimitClean = null)
        {
            FileCache cache;
            Assert.True(FileCache.TryBuild(
                mPath,
                1,
                25,
                TimeSpan.FromHours(1),
                sizeLimitClean ?? TimeSpan.FromHours(1),
                TimeSpan.FromHours(1),
                rebuild,
                mNotifications,
                out cache));
            return cache;
        }

        string GetFile(FileCache cache, RevisionInfo rev)
        {
            return cache.GetFile(
                RepositorySpec.BuildFromNameAndResolvedServer("repo", SERVER),
                rev,
                "/file" + rev.Id,
                mDownloader,
                new FsRequestStats(10),
                null,
                mNotifications);
        }

        static RevisionInfo Revision(long id, ulong size)
        {
            return new RevisionInfo { Id = id, RepId = new RepId(7), Size = (long)size };
        }

        /// <summary>
        /// Polls every 20 ms for up to 20 seconds, then asserts once more so that a timeout fails
        /// the test rather than hanging it.
        /// </summary>
        static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20))
                Thread.Sleep(20);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Directory.Delete(mPath, true);
        }

        // Writes the revision's size, sparse where the file system allows it.
        class Downloader : FileCache.IFileDownloader
        {
            /// <summary>
            /// Lets a test tell a cache hit from a download.
            /// </summary>
            internal int Downloads;

            public void Download(RepositorySpec repSpec, RevisionInfo revInfo, string outputFile)
            {
                Downloads++;
                using (FileStream stream = File.Create(outputFile))
                {
                    // Small sizes get 'x' bytes that the first test reads back.
                    if (revInfo.Size < 100)
                        stream.Write(System.Text.Encoding.ASCII.GetBytes(new string('x', (int)revInfo.Size)), 0, (int)revInfo.Size);
                    else
                        stream.SetLength(revInfo.Size);
                }
            }

            public void ChangeRepository(RepositorySpec newRepSpec, RepId newRepId) { }
            public void Start() { }
            public void Stop() { }
        }

        const string SERVER = "localhost:8087";
        const ulong MB300 = 300UL << 20;

        readonly string mPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly Downloader mDownloader = new Downloader();
        readonly Notifications mNotifications = new Notifications();
    }
}
