/*
 * Mounts a workspace over fake server data and checks, through file operations on the mount, how
 * pending changes and selector switches come out. Mount writes two trees for game and a branches
 * file under which, as the switch test shows, /main gets the first tree and /main/task the second.
 * It also writes xlinks from /lib and /ext to engine, then mounts /main. Each test acts only
 * through MountedWorkspace calls. It then reads Status, the notification sink and the
 * notifications the host sent to the OS.
 */
using System;
using System.Diagnostics;
using System.Threading;

using Fsp;
using Fsp.Interop;
using PlasticFs.Writable.WinFsp;
using Xunit;

namespace PlasticFs.Tests
{
    /// <summary>
    /// The rules that turn what the OS does on a mounted workspace into pending changes: local
    /// a switch, refused while changes are pending, editor saves, and xlinks.
    /// </summary>
    [Collection("client.conf")]
    public class WorkspaceChangesTests
    {
        static MountedWorkspace Mount()
        {
            MountedWorkspace wk = new MountedWorkspace();
            wk.WriteOnServer("game/1/readme.txt", "hello");
            wk.WriteOnServer("game/1/src/a.c", "int a;\n");
            wk.WriteOnServer("game/1/src/b.c", "int b;\n");
            wk.WriteOnServer("game/1/docs/guide.txt", "read me first");
            wk.WriteOnServer("game/2/readme.txt", "hello");
            wk.WriteOnServer("game/2/src/a.c", "int a;\n");
            wk.WriteOnServer("game/2/src/b.c", "int b;\n");
            wk.WriteOnServer("game/2/src/c.c", "int c;\n");
            wk.WriteOnServer("game/2/docs/guide.txt", "read me first, then the code");
            wk.WriteOnServer("game/branches", "/main 1\n/main/task 1 2\n");
            // Both trees link /lib read-only and /ext writable to engine, and the xlinks test
            // depends on these flags.
            wk.WriteOnServer("game/1.xlinks", "/lib engine 1 readonly\n/ext engine 1 writable\n");
            wk.WriteOnServer("game/2.xlinks", "/lib engine 1 readonly\n/ext engine 1 writable\n");
            wk.WriteOnServer("engine/1/core.h", "#pragma once\n");
            wk.WriteOnServer("engine/branches", "/main 1\n");
            wk.Mount("br:/main@game@local");
            return wk;
        }

        static void CreateFile(MountedWorkspace wk, string path, string content)
        {
            FileContext created = wk.Create(path);
            // The helper only goes on if the write returns 0.
            Assert.Equal(0, wk.Write(created, content));
            wk.Close(created);
        }

        [Fact]
        public void ANewSelectorSwitchesTheTreeKeepingPrivateFilesAndIsRefusedWithPendingChanges()
        {
            using (MountedWorkspace wk = Mount())
            {
                // This private file is made before the switch so the test can show the switch
                // keeps it.
                CreateFile(wk, "/src/notes.txt", "todo");

                string selector = wk.ReadAll("/.plastic/plastic.selector");
                // Replace swaps every /main in the selector text for /main/task.
                wk.WriteAll("/.plastic/plastic.selector", selector.Replace("/main", "/main/task"));

                Stopwatch watch = Stopwatch.StartNew();
                while (wk.ReadAll("/.plastic/plastic.setselectorprogress") != "\u0001")
                {
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), wk.Notifications.All());
                    Thread.Sleep(50);
                }

                // No notification was raised. guide.txt and c.c now match the second tree, and
                // notes.txt survives as the only pending item.
                Assert.Equal("", wk.Notifications.All());
                Assert.Equal("read me first, then the code", wk.ReadAll("/docs/guide.txt"));
                Assert.Equal("int c;\n", wk.ReadAll("/src/c.c"));
                Assert.Equal("todo", wk.ReadAll("/src/notes.txt"));
                Assert.Equal(new[] { "Private /src/notes.txt" }, wk.Status());
                // The OS is told of what the switch changed.
                Assert.Contains(FileSystemHost.Find(wk.MountPoint).TakeNotifications(),
                    n => n.FileName == MountedWorkspace.P("/src/c.c") && n.Action == NotifyAction.Added);

                // This edit of a controlled file is a pending change. From here on, opening the
                // selector for writing fails with access denied and shows the localized
                // pending-changes message.
                wk.WriteAll("/src/a.c", "int a = 1;\n");
                FileContext context;
                Assert.Equal(NtStatus.STATUS_ACCESS_DENIED,
                    wk.TryOpen("/.plastic/plastic.selector", MountedWorkspace.READ_WRITE, out context));
                Assert.Contains(Localization.Get().GetString(
                    Localization.Name.CantChangeSelectorPendingChangesErrorMessage), wk.Notifications.All());
            }
        }

        [Fact]
        public void TheSameSelectorWrittenAgainUpdatesToTheBranchsNewHeadAndTellsNameWatchers()
        {
            using (MountedWorkspace wk = new MountedWorkspace())
            {
                wk.WriteOnServer("game/1/a.txt", "first");
                wk.WriteOnServer("game/1/b.txt", "bee");
                wk.WriteOnServer("game/branches", "/main 1\n");
                wk.Mount("br:/main@game@local");
                Assert.Equal("first", wk.ReadAll("/a.txt"));

                wk.WriteOnServer("game/2/a.txt", "second");
                wk.WriteOnServer("game/2/c.txt", "sea");
                // The branch head moves to the second tree. Writing back the unchanged selector
                // text is enough to update to it.
                wk.WriteOnServer("game/branches", "/main 1 2\n");
                wk.WriteAll("/.plastic/plastic.selector", wk.ReadAll("/.plastic/plastic.selector"));

                Stopwatch watch = Stopwatch.StartNew();
                while (wk.ReadAll("/.plastic/plastic.setselectorprogress") != "\u0001")
                {
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), wk.Notifications.All());
                    Thread.Sleep(50);
                }
                Assert.Equal("second", wk.ReadAll("/a.txt"));

                // Watchers of names are told of the file added and the one removed.
                NotifyInfo[] notifications = FileSystemHost.Find(wk.MountPoint).TakeNotifications();
                Assert.Contains(notifications, n => n.FileName == MountedWorkspace.P("/c.txt") &&
                    n.Action == NotifyAction.Added && n.Filter.HasFlag(NotifyFilter.FileName));
                // b.txt exists only in the first tree, so the update removes it and reports a name
                // removal.
                Assert.Contains(notifications, n => n.FileName == MountedWorkspace.P("/b.txt") &&
                    n.Action == NotifyAction.Removed && n.Filter.HasFlag(NotifyFilter.FileName));
            }
        }

        [Fact]
        public void EditorSavesBecomeEditsOfTheControlledItem()
        {
            using (MountedWorkspace wk = Mount())
            {
                // Deleted, then a new file renamed into its place.
                wk.Delete("/src/a.c");
                CreateFile(wk, "/src/a.c.new", "int a = 2;\n");
                // Status below expects this delete, create and rename to end as one checked-out,
                // changed a.c.
                wk.Rename("/src/a.c.new", "/src/a.c");

                // Renamed to a temporary name (checked out on the way), then a new file renamed
                // into its place.
                wk.Rename("/src/b.c", "/src/b.c~1.tmp");
                CreateFile(wk, "/src/b.c.new", "int b = 2;\n");
                wk.Rename("/src/b.c.new", "/src/b.c");

                // A new file renamed over it.
                CreateFile(wk, "/docs/guide.new", "read me last");
                wk.Rename("/docs/guide.new", "/docs/guide.txt", true);

                // A moved file keeps its item; the private folder it goes into is added.
                wk.Close(wk.Create("/old", true));
                wk.Rename("/readme.txt", "/old/readme.txt");

                Assert.Equal("", wk.Notifications.All());
                // Status lists entries in this order. The temporary name left from the b.c save is
                // the only private entry.
                Assert.Equal(new[]
                    {
                        "Checkedout, Changed /src/a.c", "Checkedout, Changed /src/b.c",
                        "Checkedout, Changed /docs/guide.txt", "Added /old", "Moved /old/readme.txt from /readme.txt",
                        "Private /src/b.c~1.tmp",
                    },
                    wk.Status());
                Assert.Equal("int a = 2;\n", wk.ReadAll("/src/a.c"));
            }
        }

        [Fact]
        public void AReadOnlyXlinksItemsStayAsTheyAreAndAWritableOnesCanBeCheckedOut()
        {
            using (MountedWorkspace wk = Mount())
            {
                FileContext context;
                // Each of the four refused steps adds one shown notification, hence the count of
                // 4. The steps are opening for write, deleting, renaming the linked folder and
                // moving a file into it. Contents and Status stay unchanged.
                Assert.Equal(NtStatus.STATUS_ACCESS_DENIED,
                    wk.TryOpen("/lib/core.h", MountedWorkspace.READ_WRITE, out context));
                Assert.NotEqual(0, wk.TryDelete("/lib/core.h"));
                Assert.NotEqual(0, wk.TryRename("/lib", "/engine"));
                Assert.NotEqual(0, wk.TryRename("/src/a.c", "/lib/a.c"));
                Assert.Equal(4, wk.Notifications.Shown.Count);
                Assert.Equal("#pragma once\n", wk.ReadAll("/lib/core.h"));
                Assert.Equal("int a;\n", wk.ReadAll("/src/a.c"));
                Assert.Empty(wk.Status());

                // Opening a file of the writable xlink for writing is enough to check it out, even
                // with no content change.
                wk.Close(wk.Open("/ext/core.h", MountedWorkspace.READ_WRITE));
                Assert.Equal(new[] { "Checkedout /ext/core.h" }, wk.Status());
            }
        }
    }
}
