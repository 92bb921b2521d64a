using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.Client.BaseCommands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.Utils.Buffers;
using PlasticFs.Writable;
using PlasticFs.Writable.BranchExpansion;
using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;
using PlasticFs.Writable.Virtual;
using PlasticFs.Writable.WkTree;
using Xunit;

namespace PlasticFs.Tests
{
    /// <summary>
    /// A workspace built by BuildFileSystemComponents over a server folder, with the parts the
    /// file system hands to ApplyNodeOperation.
    /// </summary>
    sealed class BuiltWorkspace : IDisposable
    {
        internal readonly ServerFolder Server;
        internal readonly BuildFileSystemComponents.Components Components;
        internal readonly FileCache Cache;
        internal readonly ChangesTreeOperations Changes;
        internal readonly SolveWorkingBranch WorkingBranch;
        internal readonly RecordedNotifications Notifications = new RecordedNotifications();
        internal readonly SpecialEditMovedCandidates SpecialEdits = new SpecialEditMovedCandidates();
        internal int LockPid = WorkspaceLock.None;

        internal BuiltWorkspace(ServerFolder server, string treeSpec)
        {
            Server = server;
            Cache = FileCache.BuildEmptyWithoutAutomatizationsForTesting(Path.Combine(server.Root, "cache"));
            Components = BuildFileSystemComponents.Create(
                treeSpec, server.Api, Notifications, Guid.Empty, Path.Combine(server.Root, "storage"),
                Path.Combine(server.Root, "wk"), Cache, 2, "plasticfs", new FsRequestStats(10),
                null, null, 0, false);
            Changes = new ChangesTreeOperations(Components.WorkspaceContent);
            WorkingBranch = new SolveWorkingBranch(Components.PlasticSelector, Changes);
        }

        internal Node Root { get { return Components.WorkspaceContent.GetTree(); } }

        internal Node Find(string path)
        {
            return WalkTree.Find(Root, path);
        }

        internal bool Checkout(string path)
        {
            return ApplyNodeOperation.TryCheckout(
                Root, Find(path), path, Components.WkLocalFiles, Components.WorkspaceInfo,
                WorkingBranch, new LockItem(), Changes, LockPid, 1,
                Components.WkTree, Components.WkChangesTree, Notifications);
        }

        internal bool Rename(string src, string dst)
        {
            return ApplyNodeOperation.TryRename(
                Root, Find(src), Find(GetParentWinFspPath.Get(src)), Find(GetParentWinFspPath.Get(dst)),
                src, dst, Components.WkLocalFiles, Components.WorkspaceInfo, WorkingBranch,
                new LockItem(), SaveAsPrivate(), Changes, SpecialEdits, LockPid, 1,
                Components.WkTree, Components.WkChangesTree, null, new LocalItemIdSequencer(),
                Notifications);
        }

        internal bool RenameOver(string src, string dst)
        {
            return ApplyNodeOperation.TryRenameWithOverride(
                Root, Find(src), Find(dst), Find(GetParentWinFspPath.Get(src)), Find(GetParentWinFspPath.Get(dst)),
                src, dst, Path.GetFileName(dst), Components.WkLocalFiles, Components.WorkspaceInfo,
                WorkingBranch, new LockItem(), new UnlockItem(), SaveAsPrivate(), Changes, SpecialEdits,
                new LastCreatedFiles(Cache, Components.WkLocalFiles, FlexibleBufferPool.Shared),
                LockPid, 1, Components.WkTree, Components.WkChangesTree, null, new LocalItemIdSequencer(),
                Notifications);
        }

        internal bool Delete(string path)
        {
            return ApplyNodeOperation.TryDelete(
                Root, Find(path), path, Components.WkLocalFiles, Components.WorkspaceInfo,
                WorkingBranch, new UnlockItem(), SaveAsPrivate(), Changes, SpecialEdits,
                new LastCreatedFiles(Cache, Components.WkLocalFiles, FlexibleBufferPool.Shared),
                LockPid, 1, Components.WkTree, Components.WkChangesTree, Notifications);
        }

        internal Node CreatePrivate(string path, string content)
        {
            Node node = Find(GetParentWinFspPath.Get(path)).CreateChild(Path.GetFileName(path));
            node.InitPrivate(DateTime.Now, FileAttributes.Normal);
            Write(path, content);
            return node;
        }

        internal void Write(string path, string content)
        {
            Node node = Find(path);
            File.WriteAllText(Components.WkLocalFiles.GetPathForFile(node.GetNodeId()), content);
            node.UpdateWriteLocalInfo(DateTime.UtcNow, content.Length);
        }

        /// <summary>
        /// The pending changes as the status files compute them, as "type path [from old path]".
        /// </summary>
        internal IEnumerable<string> Status()
        {
            string wkPath = Components.WorkspaceInfo.ClientPath;
            List<ChangeInfo> changes = CalculateChanges.ForRootNode(
                wkPath, CalculateChanges.BuilWorkspaceStatusOptions(),
                Components.WorkspaceContent.GetChangesTree(), Root, Find("/.plastic"),
                Components.VirtualFiles, Components.WkLocalFiles, Cache,
                Components.CacheFileDownloader, new FsRequestStats(10), null, false, Notifications);
            return changes.Select(c => c.ChangeTypes + " " + c.Path.Substring(wkPath.Length) +
                (c.OldPath == null ? "" : " from " + c.OldPath.Substring(wkPath.Length)));
        }

        ISaveControlledContentAsPrivate SaveAsPrivate()
        {
            return new SaveControlledContentAsPrivate(
                Cache, Components.CacheFileDownloader, Components.WkLocalFiles,
                new FsRequestStats(10), null, Notifications);
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    sealed class RecordedNotifications : IShowNotification
    {
        internal readonly List<string> Shown = new List<string>();

        public void ShowLockedItemNotification(WorkspaceInfo wkInfo, string cmPath, string lockHolder)
        {
            Shown.Add("locked " + cmPath + " by " + lockHolder);
        }

        public void ShowInfo(string title, string message) { Shown.Add(message); }
        public void ShowWarning(string title, string message) { Shown.Add(message); }
        public void ShowError(string title, string message) { Shown.Add(message); }
        public void ShowOutOfSpaceNotification(WorkspaceInfo wkInfo, string cmPath) { }
        public void ShowWorkspaceLockedNotification(string wkName, LockingOperationType type)
        {
            Shown.Add("workspace locked: " + type);
        }
        public void ShowCacheCleanupTooBigNotification(ulong maxCacheSizeInBytes, ulong bytesToBeEvicted) { }
        public void ShowCacheCleanupLowDiskSpaceNotification(ulong freeDiskSpaceInBytes, ulong bytesToBeEvicted) { }
    }

    [Collection("client.conf")]
    public class WorkspaceChangesTests
    {
        static BuiltWorkspace Mount()
        {
            ServerFolder server = new ServerFolder("alice");
            server.Write("game/1/readme.txt", "hello");
            server.Write("game/1/src/a.c", "int a;\n");
            server.Write("game/1/src/b.c", "int b;\n");
            server.Write("game/1/docs/guide.txt", "read me first");
            server.Write("game/2/readme.txt", "hello");
            server.Write("game/2/src/a.c", "int a;\n");
            server.Write("game/2/src/b.c", "int b;\n");
            server.Write("game/2/src/c.c", "int c;\n");
            server.Write("game/2/docs/guide.txt", "read me first, then the code");
            server.Write("game/branches", "/main 1\n/main/task 1 2\n");
            server.Write("game/1.xlinks", "/lib engine 1 readonly\n/ext engine 1 writable\n");
            server.Write("game/2.xlinks", "/lib engine 1 readonly\n/ext engine 1 writable\n");
            server.Write("engine/1/core.h", "#pragma once\n");
            server.Write("engine/branches", "/main 1\n");
            return new BuiltWorkspace(server, "br:/main@game@local");
        }

        [Fact]
        public void NewWorkspaceHoldsTheChangesetTree()
        {
            using (BuiltWorkspace wk = Mount())
            {
                WorkspaceContent content = wk.Components.WorkspaceContent;
                Assert.True(wk.Components.IsNewlyCreated);
                Assert.Equal(1, content.GetChangesetId());
                Assert.Equal(
                    new[] { ".plastic", ".status", "docs", "ext", "lib", "readme.txt", "src" },
                    wk.Root.GetChildrenCopy().Select(n => n.Name).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal(5UL, wk.Find("/readme.txt").GetFileInfo().FileSize);
                Assert.Equal(7UL, wk.Find("/src/a.c").GetFileInfo().FileSize);
                Assert.True(wk.Find("/src").IsDirectory());
                Assert.True(wk.Find("/src/b.c").IsControlled());
                Assert.NotNull(wk.Find("/.plastic/plastic.selector"));
            }
        }

        static readonly string[] LocalChanges =
        {
            "Checkedout, Changed /src/a.c", "Moved /docs/b.c from /src/b.c", "Deleted /readme.txt", "Private /src/notes.txt"
        };

        static void MakeLocalChanges(BuiltWorkspace wk)
        {
            Assert.True(wk.Checkout("/src/a.c"));
            wk.Write("/src/a.c", "int a = 1;\n");
            Assert.True(wk.Rename("/src/b.c", "/docs/b.c"));
            Assert.True(wk.Delete("/readme.txt"));
            wk.CreatePrivate("/src/notes.txt", "todo");
        }

        [Fact]
        public void StatusReportsChangedPrivateMovedAndDeletedItems()
        {
            using (BuiltWorkspace wk = Mount())
            {
                MakeLocalChanges(wk);
                Assert.Equal(LocalChanges, wk.Status());
            }
        }

        [Fact]
        public void SwitchToAnotherBranchKeepsTheLocalChanges()
        {
            using (BuiltWorkspace wk = Mount())
            {
                MakeLocalChanges(wk);
                Node changed = wk.Find("/src/a.c");

                ChangeSelector.Run(new ChangeSelector.Info(
                    wk.Components.WorkspaceInfo, wk.Components.WorkspaceContent, wk.Cache,
                    wk.Components.PlasticApi, wk.Components.WkTree, wk.Components.WkChangesTree,
                    "br:/main/task@game@local", null, wk.Components.PlasticSetSelectorProgress,
                    null, wk.Components.CacheFileDownloader, wk.WorkingBranch, 2, wk.Notifications));

                Assert.Empty(wk.Notifications.Shown);
                Assert.Equal(2, wk.Components.WorkspaceContent.GetChangesetId());
                Assert.Equal((ulong)"read me first, then the code".Length, wk.Find("/docs/guide.txt").GetFileInfo().FileSize);
                Assert.True(wk.Find("/src/c.c").IsControlled());
                Assert.Same(changed, wk.Find("/src/a.c"));
                Assert.Null(wk.Find("/readme.txt"));
                Assert.Null(wk.Find("/src/b.c"));
                Assert.NotNull(wk.Find("/docs/b.c"));
                Assert.NotNull(wk.Find("/src/notes.txt"));
                Assert.Equal(LocalChanges, wk.Status());
            }
        }

        [Fact]
        public void EditorSavesBecomeEditsOfTheControlledItem()
        {
            using (BuiltWorkspace wk = Mount())
            {
                // Deleted, then a new file renamed into its place.
                Assert.True(wk.Delete("/src/a.c"));
                wk.CreatePrivate("/src/a.c.new", "int a = 2;\n");
                Assert.True(wk.Rename("/src/a.c.new", "/src/a.c"));

                // Renamed to a temporary name (checked out on the way), then a new file renamed
                // into its place.
                Assert.True(wk.Rename("/src/b.c", "/src/b.c~1.tmp"));
                Assert.True(wk.Find("/src/b.c~1.tmp").ControlledInfo.IsCheckedOut);
                wk.CreatePrivate("/src/b.c.new", "int b = 2;\n");
                Assert.True(wk.Rename("/src/b.c.new", "/src/b.c"));

                // A new file renamed over it.
                wk.CreatePrivate("/docs/guide.new", "read me last");
                Assert.True(wk.RenameOver("/docs/guide.new", "/docs/guide.txt"));

                // A moved file keeps its item; the private folder it goes into is added.
                wk.Find("/").CreateChild("old").InitPrivate(DateTime.Now, FileAttributes.Directory);
                Assert.True(wk.Rename("/readme.txt", "/old/readme.txt"));

                Assert.Empty(wk.Notifications.Shown);
                Assert.Equal(new[]
                    {
                        "Checkedout, Changed /src/a.c", "Checkedout, Changed /src/b.c",
                        "Checkedout, Changed /docs/guide.txt", "Added /old", "Moved /old/readme.txt from /readme.txt",
                        "Private /src/b.c~1.tmp",
                    },
                    wk.Status());
            }
        }

        [Fact]
        public void AReadOnlyXlinksItemsStayAsTheyAreAndAWritableOnesCanBeCheckedOut()
        {
            using (BuiltWorkspace wk = Mount())
            {
                Assert.False(wk.Checkout("/lib/core.h"));
                Assert.False(wk.Delete("/lib/core.h"));
                Assert.False(wk.Rename("/lib", "/engine"));
                Assert.False(wk.Rename("/src/a.c", "/lib/a.c"));
                Assert.Equal(4, wk.Notifications.Shown.Count);
                Assert.NotNull(wk.Find("/lib/core.h"));
                Assert.NotNull(wk.Find("/src/a.c"));
                Assert.Empty(wk.Status());

                Assert.True(wk.Checkout("/ext/core.h"));
                Assert.Equal(new[] { "Checkedout /ext/core.h" }, wk.Status());
            }
        }
    }
}
