/*
 * Runs the initial update over a tree read from the server folder and checks what lands in an
 * empty cache built without automations. The two small files, one of them inside a subfolder, are
 * cached under their revisions, and the 5000-byte file is not.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using PlasticFs.Writable;
using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;
using Xunit;

namespace PlasticFs.Tests
{
    [Collection("client.conf")]
    public class InitialPrefetchTests
    {
        [Fact]
        public void InitialPrefetchDownloadsTheSmallFilesIntoTheCache()
        {
            using (ServerFolder server = new ServerFolder())
            {
                server.WriteOnServer("game/1/a.txt", "hello");
                server.WriteOnServer("game/1/docs/b.txt", "world!");
                // 5000 ASCII characters, far larger than the 5- and 6-byte files beside it.
                server.WriteOnServer("game/1/big.bin", new string('x', 5000));
                server.WriteOnServer("game/branches", "/main 1\n");

                TreeContent tree = server.Api.GetSelectorContent("br:/main@game");
                // The strategy's Info takes this node tree, not the server's tree content.
                Node root = CreateWorkspaceContentFromTreeContent.Create(DateTime.Now, tree, null);
                FileCache cache = FileCache.BuildEmptyWithoutAutomatizationsForTesting(
                    Path.Combine(server.Root, "cache"));

                // With 1000 passed here, the assertions below expect the 5- and 6-byte files
                // downloaded and the 5000-byte one left out.
                InitialUpdateStrategy.Run(new InitialUpdateStrategy.Info(root, 1000, ulong.MaxValue,
                    new UpdateFileCache(cache), new UpdateFileDownloader(cache, 2, CancellationToken.None)));

                RevisionInfo a = tree.Tree.Children.Single(c => c.Name == "a.txt").RevInfo;
                RevisionInfo b = tree.Tree.Children.Single(c => c.Name == "docs").Children.Single().RevInfo;
                RevisionInfo big = tree.Tree.Children.Single(c => c.Name == "big.bin").RevInfo;
                Assert.Equal("hello", File.ReadAllText(cache.GetFilePath("local", a)));
                Assert.Equal("world!", File.ReadAllText(cache.GetFilePath("local", b)));
                // The cache also reports b as present by repository id and revision id, not only
                // as a file on disk.
                Assert.True(cache.Contains("local", b.RepId, b.Id));
                Assert.False(File.Exists(cache.GetFilePath("local", big)));
            }
        }
    }
}
