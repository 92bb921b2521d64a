/*
 * Edits are made through the mounted volume with the create, write, rename and delete calls the OS
 * would make. The tests then check what the workspace reports through its virtual files, its
 * Status list and the server folder. The first test remounts after editing to show that the
 * changes are kept across mounts. The other two check that locks, whether on a single file on the
 * server or on the whole workspace while an operation runs, turn a read-write open into access
 * denied.
 */
using System;
using System.Diagnostics;
using System.IO;

using Fsp;
using Fsp.Interop;
using PlasticFs.Writable.WinFsp;
using Xunit;

namespace PlasticFs.Tests
{
    /// <summary>
    /// Edits made through the mounted volume as the OS makes them, and what the workspace keeps.
    /// </summary>
    [Collection("client.conf")]
    public class PlasticFileSystemWriteTests
    {
        [Fact]
        public void CreateWriteRenameAndDeleteShowInTheStatusFilesAndSurviveANewMount()
        {
            using (MountedWorkspace wk = new MountedWorkspace())
            {
                wk.WriteOnServer("game/1/a.txt", "first");
                wk.WriteOnServer("game/1/b.txt", "bee");
                wk.WriteOnServer("game/1/c.txt", "sea");
                wk.WriteOnServer("game/branches", "/main 1\n");
                wk.Mount("br:/main@game@local");

                // Each kind of change is made once, as a new private file, an edit, a move and a
                // delete, so every status line can be matched on its own.
                FileContext created = wk.Create("/new.txt");
                // Write returns an NTSTATUS value, and 0 means success.
                Assert.Equal(0, wk.Write(created, "fresh"));
                wk.Close(created);
                wk.WriteAll("/a.txt", "edited");
                wk.Rename("/b.txt", "/b2.txt");
                wk.Delete("/c.txt");

                AssertChanges(wk);

                // Unmounting and mounting the same spec again must bring back the same changes and
                // contents, so they outlive a single mount.
                wk.Unmount();
                wk.Mount("br:/main@game@local");

                AssertChanges(wk);
                Assert.Equal("fresh", wk.ReadAll("/new.txt"));
                Assert.Equal("edited", wk.ReadAll("/a.txt"));
                Assert.Equal("bee", wk.ReadAll("/b2.txt"));
                FileContext context;
                // The deleted file is still absent after the remount.
                Assert.Equal(NtStatus.STATUS_OBJECT_NAME_NOT_FOUND, wk.TryOpen("/c.txt", MountedWorkspace.READ, out context));
            }
        }

        /// <summary>
        /// Checks the same four edits through four views: the .status text,
        /// .plastic/plastic.changes, the Status list and .plastic/plastic.wkstatus. The .status
        /// header gives the spec and shows the workspace at changeset 1, the head. Edited files
        /// show as CO+CH, moves name their source, and a file that was never on the server shows as
        /// PR.
        /// </summary>
        static void AssertChanges(MountedWorkspace wk)
        {
            string status = wk.ReadAll("/.status");
            Assert.StartsWith("br:/main@game@local (cs:1 - head)", status);
            Assert.Contains("CO+CH  a.txt", status);
            Assert.Contains("MV     b2.txt (from b.txt)", status);
            Assert.Contains("DE     c.txt", status);
            Assert.Contains("PR     new.txt", status);

            string changes = wk.ReadAll("/.plastic/plastic.changes");
            Assert.Contains("a.txt", changes);
            Assert.Contains("b2.txt", changes);
            Assert.Contains("c.txt", changes);

            // Status is compared whole and in order, so an extra entry or a different order fails
            // the test.
            Assert.Equal(new[]
                {
                    "Checkedout, Changed /a.txt", "Moved /b2.txt from /b.txt", "Deleted /c.txt", "Private /new.txt",
                },
                wk.Status());
            // plastic.wkstatus lists the private file with tab-separated fields and its full path
            // under the mount point.
            Assert.Contains("Private\tenText\t" + Path.Combine(wk.MountPoint, "new.txt"),
                wk.ReadAll("/.plastic/plastic.wkstatus"));
        }

        [Fact]
        public void ALockableFileIsLockedOnWriteAndUnlockedOnDeleteAndOneLockedByAnotherUserIsRefused()
        {
            using (MountedWorkspace wk = new MountedWorkspace())
            {
                wk.WriteOnServer("game/1/art/hero.psd", "hero");
                wk.WriteOnServer("game/1/art/map.psd", "map");
                wk.WriteOnServer("game/branches", "/main 1\n");
                // The *.psd rule in lockrules makes both files lockable, and the locks line
                // already marks map.psd on /main as held by bob.
                wk.WriteOnServer("game/lockrules", "*.psd\n");
                wk.WriteOnServer("game/locks", "/art/map.psd /main bob bobwk:42\n");
                wk.Mount("br:/main@game@local");

                // Writing hero.psd through the volume adds its lock to the server's locks file.
                wk.WriteAll("/art/hero.psd", "new hero");
                Assert.Contains("/art/hero.psd", File.ReadAllText(wk.ServerPath("game/locks")));

                FileContext context;
                // A read-write open of bob's file is refused and a notification names the file and
                // its holder, yet a plain read still returns its content.
                Assert.Equal(NtStatus.STATUS_ACCESS_DENIED,
                    wk.TryOpen("/art/map.psd", MountedWorkspace.READ_WRITE, out context));
                Assert.Contains("locked: /art/map.psd | bob", wk.Notifications.All());
                Assert.Equal("map", wk.ReadAll("/art/map.psd"));

                // Deleting the checked-out file releases its lock.
                wk.Delete("/art/hero.psd");
                Assert.DoesNotContain("/art/hero.psd", File.ReadAllText(wk.ServerPath("game/locks")));
            }
        }

        [Fact]
        public void AnOperationLockRefusesAnEdit()
        {
            using (MountedWorkspace wk = new MountedWorkspace())
            {
                wk.WriteOnServer("game/1/a.txt", "first");
                wk.WriteOnServer("game/branches", "/main 1\n");
                wk.Mount("br:/main@game@local");

                // Both lock files are written through the volume: plastic.lck.operation names the
                // running operation, and plastic.lck holds the id of the process that owns it,
                // here the test process.
                FileContext operation = wk.Create("/.plastic/plastic.lck.operation");
                wk.Write(operation, "Update");
                wk.Close(operation);
                FileContext lockFile = wk.Create("/.plastic/plastic.lck");
                wk.Write(lockFile, Process.GetCurrentProcess().Id.ToString());
                wk.Close(lockFile);

                // SetOperationProcessId is static, so the finally resets it to 0 for the tests
                // that follow; while it is 1, the caller is a process other than the one in
                // plastic.lck, and its edit is refused with a notification naming the lock and the
                // operation.
                FileSystemHost.SetOperationProcessId(1);
                try
                {
                    FileContext context;
                    Assert.Equal(NtStatus.STATUS_ACCESS_DENIED,
                        wk.TryOpen("/a.txt", MountedWorkspace.READ_WRITE, out context));
                    Assert.Contains("wklocked", wk.Notifications.All());
                    Assert.Contains("Update", wk.Notifications.All());
                }
                finally
                {
                    FileSystemHost.SetOperationProcessId(0);
                }

                // The process that holds the lock may still edit.
                wk.WriteAll("/a.txt", "by the operation");
                Assert.Equal("by the operation", wk.ReadAll("/a.txt"));
            }
        }
    }
}
