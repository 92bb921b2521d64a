using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using PlasticFs.Writable;
using Xunit;

namespace PlasticFs.Tests
{
    // client.conf is read into one process-wide setting: tests that read it run one at a time.
    [CollectionDefinition("client.conf", DisableParallelization = true)]
    public class ClientConfCollection { }

    /// <summary>
    /// A server folder made the way a person would: a repository folder, changeset folders of
    /// plain files, and the small text files beside them.
    /// </summary>
    sealed class ServerFolder : IDisposable
    {
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "plasticfs-server-" + Guid.NewGuid());
        internal readonly PlasticAPI Api;

        internal ServerFolder(string user)
        {
            Directory.CreateDirectory(Path.Combine(Root, "server"));
            string conf = Path.Combine(Root, "client.conf");
            File.WriteAllLines(conf, new[]
            {
                "serverfolder=" + Path.Combine(Root, "server"), "user=" + user, "defaultserver=local",
            });
            Api = new PlasticAPI(conf);
            Api.Init();
        }

        internal void Write(string relativePath, string content)
        {
            string path = Path.Combine(Root, "server", relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    [Collection("client.conf")]
    public class PlasticApiServerFolderTests
    {
        [Fact]
        public void TreeSpecResolvesToTheChangesetAndItsFiles()
        {
            using (ServerFolder server = new ServerFolder("alice"))
            {
                server.Write("game/1/readme.txt", "hello");
                server.Write("game/1/src/main.c", "int x;\n");
                server.Write("game/branches", "/main 1\n");
                server.Write("game/1.xlinks", "/src/engine engine 1 readonly\n");
                server.Write("engine/1/core.h", "#pragma once\n");
                server.Write("engine/branches", "/main 1\n");

                RepositorySpec repSpec;
                server.Api.BuildSelectorFromTreeSpec("br:/main@game@local", out repSpec);
                TreeContent tree = server.Api.GetTreeContentFromSpec("br:/main@game@local", "/", true);

                Assert.Equal("game", repSpec.Name);
                Assert.Equal(1, tree.ChangesetId);
                Assert.Equal(new[] { "readme.txt", "src" }, tree.Tree.Children.Select(c => c.Name));
                Assert.Equal(5, tree.Tree.Children[0].RevInfo.Size);
                Assert.True(tree.Tree.Children[1].IsDirectory());
                TreeNode main = tree.Tree.Children[1].Children.Single(c => c.Name == "main.c");
                Assert.Equal(7, main.RevInfo.Size);

                TreeNode xlink = tree.Tree.Children[1].Children.Single(c => c.Name == "engine");
                Assert.Equal("engine", ((ClientXlink)xlink.Xlink).RepSpec.Name);
                Assert.Equal("core.h", xlink.Children.Single().Name);
                Assert.NotEqual(main.RevInfo.RepId, xlink.Children.Single().RevInfo.RepId);

                string output = Path.Combine(server.Root, "out.txt");
                server.Api.GetFile(repSpec, tree.Tree.Children[0].RevInfo, output);
                Assert.Equal("hello", File.ReadAllText(output));
            }
        }

        [Fact]
        public void BranchHeadMovesWhenAChangesetIsAdded()
        {
            using (ServerFolder server = new ServerFolder("alice"))
            {
                server.Write("game/1/a.txt", "one\n");
                server.Write("game/1/b.txt", "same\n");
                server.Write("game/branches", "/main 1\n");
                TreeContent before = server.Api.GetSelectorContent("br:/main@game");

                server.Write("game/2/a.txt", "one\ntwo\n");
                server.Write("game/2/b.txt", "same\n");
                server.Write("game/branches", "/main 1 2\n");
                TreeContent after = server.Api.GetSelectorContent("br:/main@game");

                Assert.Equal(1, before.ChangesetId);
                Assert.Equal(2, after.ChangesetId);
                // A new revision only where the content changed.
                Assert.NotEqual(before.Tree.Children[0].RevInfo.Id, after.Tree.Children[0].RevInfo.Id);
                Assert.Equal(before.Tree.Children[1].RevInfo.Id, after.Tree.Children[1].RevInfo.Id);

                RevisionInfo a = after.Tree.Children[0].RevInfo;
                Assert.Equal(new long[] { 1, 2 },
                    server.Api.GetFileHistory(after.GetRootRepSpec(), a.ItemId).Revisions.Select(r => r.ChangeSet));
                Assert.Equal(new[] { "1", "2" },
                    server.Api.GetFileAnnotate(after.GetRootRepSpec(), a, null, null, null).Select(l => l.Id));
            }
        }

        [Fact]
        public void LockHeldByAnotherUserIsRefusedWithTheHolderName()
        {
            using (ServerFolder server = new ServerFolder("alice"))
            {
                server.Write("game/1/art/hero.psd", "pixels");
                server.Write("game/1/art/tree.psd", "pixels");
                server.Write("game/branches", "/main 1\n");
                server.Write("game/lockrules", "*.psd\n");
                server.Write("game/locks", "/art/hero.psd\t/main\tbob\tbobwk:42\n");

                TreeContent tree = server.Api.GetSelectorContent("br:/main@game");
                List<TreeNode> art = tree.Tree.Children.Single().Children;
                WorkspaceInfo wkInfo = new WorkspaceInfo("wk", "/wk");
                MountPointWithPath mount = MountPointWithPath.BuildWorkspaceRootMountPoint(tree.GetRootRepSpec());
                BranchInfo main = new BranchInfo() { Id = 1, Name = "/main", Changeset = 1 };
                Notifications notifications = new Notifications();

                Assert.False(TryGetExclusiveCheckout.Try(wkInfo, mount, art[0].RevInfo,
                    "/art/hero.psd", main, new LockItem(), notifications));
                Assert.Equal("bob", notifications.LockHolder);

                Assert.True(TryGetExclusiveCheckout.Try(wkInfo, mount, art[1].RevInfo,
                    "/art/tree.psd", main, new LockItem(), notifications));
                Assert.Contains(File.ReadAllLines(Path.Combine(server.Root, "server", "game", "locks")),
                    l => l.StartsWith("/art/tree.psd\t/main\talice"));
            }
        }

        [Fact]
        public void InitialPrefetchDownloadsTheSmallFilesIntoTheCache()
        {
            using (ServerFolder server = new ServerFolder("alice"))
            {
                server.Write("game/1/a.txt", "hello");
                server.Write("game/1/docs/b.txt", "world!");
                server.Write("game/1/big.bin", new string('x', 5000));
                server.Write("game/branches", "/main 1\n");

                TreeContent tree = server.Api.GetSelectorContent("br:/main@game");
                global::PlasticFs.Writable.Tree.Node root =
                    global::PlasticFs.Writable.Tree.CreateWorkspaceContentFromTreeContent.Create(DateTime.Now, tree, null);
                global::PlasticFs.Writable.SharedCache.FileCache cache =
                    global::PlasticFs.Writable.SharedCache.FileCache.BuildEmptyWithoutAutomatizationsForTesting(
                        Path.Combine(server.Root, "cache"));

                InitialUpdateStrategy.Run(new InitialUpdateStrategy.Info(root, 1000, ulong.MaxValue,
                    new UpdateFileCache(cache), new UpdateFileDownloader(cache, 2, System.Threading.CancellationToken.None)));

                RevisionInfo a = tree.Tree.Children.Single(c => c.Name == "a.txt").RevInfo;
                RevisionInfo b = tree.Tree.Children.Single(c => c.Name == "docs").Children.Single().RevInfo;
                RevisionInfo big = tree.Tree.Children.Single(c => c.Name == "big.bin").RevInfo;
                Assert.Equal("hello", File.ReadAllText(cache.GetFilePath("local", a)));
                Assert.Equal("world!", File.ReadAllText(cache.GetFilePath("local", b)));
                Assert.True(cache.Contains("local", b.RepId, b.Id));
                Assert.False(File.Exists(cache.GetFilePath("local", big)));
            }
        }

        class Notifications : IShowNotification
        {
            internal string LockHolder;

            public void ShowLockedItemNotification(WorkspaceInfo wkInfo, string cmPath, string lockHolder)
            {
                LockHolder = lockHolder;
            }

            public void ShowInfo(string title, string message) { }
            public void ShowWarning(string title, string message) { }
            public void ShowError(string title, string message) { throw new Exception(message); }
            public void ShowOutOfSpaceNotification(WorkspaceInfo wkInfo, string cmPath) { }
            public void ShowWorkspaceLockedNotification(string wkName, LockingOperationType type) { }
            public void ShowCacheCleanupTooBigNotification(ulong maxCacheSizeInBytes, ulong bytesToBeEvicted) { }
            public void ShowCacheCleanupLowDiskSpaceNotification(ulong freeDiskSpaceInBytes, ulong bytesToBeEvicted) { }
        }
    }
}
