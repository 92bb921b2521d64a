/*
 * Drives RunDynamicWorkspaces in auto mode against a temporary server folder. Each test writes the
 * workspaces file, starts the loop over it and the deleted-workspaces file, rewrites the
 * workspaces file and polls until the mounted set changes. Mounted state is judged by
 * FileSystemHost.Find on each drive's client path, not by the drive list alone. The first test
 * follows mounting, unmounting, remounting and the purge of expired storage. The second shows that
 * Stop still unmounts what a crashed loop had mounted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Fsp;
using Xunit;

namespace PlasticFs.Tests
{
    /// <summary>
    /// Auto mode: the workspaces file decides what is mounted, and edits to it while running
    /// mount, unmount and remount.
    /// </summary>
    [Collection("client.conf")]
    public class AutoModeTests
    {
        [Fact]
        public void EditsOfTheWorkspacesFileMountUnmountAndRemountAndOldStorageIsPurged()
        {
            using (ServerFolder server = new ServerFolder())
            {
                server.WriteOnServer("game/1/a.txt", "a");
                server.WriteOnServer("game/branches", "/main 1\n");

                string storage = Path.Combine(server.Root, "storage");
                RunDynamicWorkspaces run = new RunDynamicWorkspaces(
                    server.BuildSharedCache(), new BuildPlasticFsDrive(server.Api, storage,
                    TimeSpan.FromHours(1), 2, 1, 0, -1, TimeSpan.FromDays(1),
                    null, null, 0, server.Notifications), null, null, false, server.Notifications);

                // old is never in the workspaces file; it has only storage and an entry in the
                // deleted-workspaces file.
                Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), old = Guid.NewGuid();
                string wks = Path.Combine(server.Root, "plastic.workspaces");
                string deleted = Path.Combine(server.Root, "dynamic-wk-to-delete.conf");

                // Deleted two days ago, kept for one day: purged on the first reload.
                string oldStorage = BuildFileSystemComponents.GetWorkspaceStoragePath(storage, old);
                Directory.CreateDirectory(oldStorage);
                // An entry is the workspace id, a colon and the day of deletion as yyyy-MM-dd.
                File.WriteAllText(deleted, old + ":" + DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd"));

                // Each line is name, path, id and type, with an optional initial tree spec after
                // the type; r is regular and is expected never to be mounted.
                WriteWorkspaces(wks, 1,
                    Line(server, "a", a, "dynamic|br:/main@game@local"),
                    Line(server, "b", b, "dynamic|br:/main@game@local"),
                    Line(server, "r", Guid.NewGuid(), "regular"));

                run.StartForAutoMode(wks, deleted, TimeSpan.FromMilliseconds(20), server.Notifications);
                try
                {
                    // This is checked right after start, so StartForAutoMode has to have mounted a
                    // and b before it returns.
                    Assert.Equal(new[] { Wk(server, "a"), Wk(server, "b") }, Mounted(run));
                    Assert.Null(FileSystemHost.Find(Wk(server, "r")));

                    // a removed, b moved, c added.
                    WriteWorkspaces(wks, 2,
                        Line(server, "b2", b, "dynamic"),
                        Line(server, "c", c, "dynamic|br:/main@game@local"));

                    Stopwatch watch = Stopwatch.StartNew();
                    // b2 keeps b's id at a new path, so b must come down and go up again there;
                    // since Mounted sorts, b2 precedes c once both are up. After ten seconds the
                    // loop fails, naming what is mounted.
                    while (Mounted(run).Length != 2 || Mounted(run)[0] != Wk(server, "b2"))
                    {
                        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), string.Join(",", Mounted(run)));
                        Thread.Sleep(20);
                    }

                    Assert.Equal(new[] { Wk(server, "b2"), Wk(server, "c") }, Mounted(run));
                    Assert.Null(FileSystemHost.Find(Wk(server, "a")));
                    Assert.Null(FileSystemHost.Find(Wk(server, "b")));

                    // a's removal replaced the expired entry for old: the file now holds only a,
                    // dated today.
                    Assert.Equal(a + ":" + DateTime.Now.ToString("yyyy-MM-dd"), File.ReadAllText(deleted));
                    // a's storage is kept for now, while old's, past its one day, is gone.
                    Assert.True(Directory.Exists(BuildFileSystemComponents.GetWorkspaceStoragePath(storage, a)));
                    Assert.False(Directory.Exists(oldStorage));
                }
                finally
                {
                    // Stop runs even when an assertion fails, so no drive stays mounted past the
                    // test.
                    run.Stop();
                }
                Assert.Empty(Mounted(run));
            }
        }

        [Fact]
        public void StopUnmountsTheDrivesAfterTheReloadLoopCrashed()
        {
            using (ServerFolder server = new ServerFolder())
            {
                server.WriteOnServer("game/1/a.txt", "a");
                server.WriteOnServer("game/branches", "/main 1\n");

                RunDynamicWorkspaces run = new RunDynamicWorkspaces(
                    server.BuildSharedCache(), new BuildPlasticFsDrive(server.Api,
                    Path.Combine(server.Root, "storage"), TimeSpan.FromHours(1), 2, 1, 0, -1,
                    TimeSpan.FromDays(1), null, null, 0, server.Notifications), null, null, false,
                    server.Notifications);

                string wks = Path.Combine(server.Root, "plastic.workspaces");
                // There are no workspaces at start, so nothing is mounted before the loop runs.
                WriteWorkspaces(wks, 1);

                // The deleted workspaces file can't be written, so the reload that starts a and b
                // crashes.
                run.StartForAutoMode(wks, Path.Combine(server.Root, "gone", "deleted.conf"),
                    TimeSpan.FromMilliseconds(20), server.Notifications);
                // Version 2 gives the file a later write time than version 1.
                WriteWorkspaces(wks, 2,
                    Line(server, "a", Guid.NewGuid(), "dynamic|br:/main@game@local"),
                    Line(server, "b", Guid.NewGuid(), "dynamic|br:/main@game@local"));

                Stopwatch watch = Stopwatch.StartNew();
                while (!server.Notifications.All().Contains("thread loop crashed"))
                {
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
                    Thread.Sleep(20);
                }

                // a and b were mounted before the crash and are still up until Stop.
                Assert.Equal(new[] { Wk(server, "a"), Wk(server, "b") }, Mounted(run));
                run.Stop();
                Assert.Null(FileSystemHost.Find(Wk(server, "a")));
                Assert.Null(FileSystemHost.Find(Wk(server, "b")));
            }
        }

        static string Wk(ServerFolder server, string name)
        {
            return Path.Combine(server.Root, "wk", name);
        }

        /// <summary>
        /// Builds a workspaces line: name a, id g and dynamic|br:/main@game@local give
        /// a|Root/wk/a|g|dynamic|br:/main@game@local.
        /// </summary>
        static string Line(ServerFolder server, string name, Guid id, string typeAndSpec)
        {
            return name + "|" + Wk(server, name) + "|" + id + "|" + typeAndSpec;
        }

        /// <summary>
        /// Only drives with a live host count, returned as sorted client paths so whole arrays can
        /// be compared.
        /// </summary>
        static string[] Mounted(RunDynamicWorkspaces run)
        {
            return run.GetDrives()
                .Where(d => FileSystemHost.Find(d.WorkspaceInfo.ClientPath) != null)
                .Select(d => d.WorkspaceInfo.ClientPath).OrderBy(p => p).ToArray();
        }

        /// <summary>
        /// Replaced whole, with a write time of its own, so the reload never reads it half written.
        /// </summary>
        static void WriteWorkspaces(string path, int version, params string[] lines)
        {
            string tmp = path + ".tmp";
            File.WriteAllLines(tmp, lines);
            // The version becomes the minute of a fixed write time, so version 2 is one minute
            // after version 1. Replace is needed once the file exists, because File.Move refuses
            // an existing target.
            File.SetLastWriteTimeUtc(tmp, new DateTime(2020, 1, 1, 0, version, 0, DateTimeKind.Utc));
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }
    }
}
