/*
 * Checks the workspace tree model in memory, without a mount. BuildContent makes a controlled tree
 * of root, src, src/a.txt and b.txt at changeset 42. Tests apply each change twice: once on the
 * nodes and once through ChangesTreeOperations, which keeps the changes tree. The first test saves
 * the content and loads it back. The second checks that changes which cancel out leave no entry.
 * The third checks that node ids keep growing after NodeId.Init.
 */
using System;
using System.IO;

using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using PlasticFs.Writable;
using PlasticFs.Writable.Tree;
using PlasticFs.Writable.Virtual;
using PlasticFs.Writable.WkTree;
using Xunit;

namespace PlasticFs.Tests
{
    public class WorkspaceTreeTests
    {
        [Fact]
        public void SavedContentLoadsBackWithLocalChanges()
        {
            WorkspaceContent content = BuildContent();
            Node root = content.GetTree();
            ChangesTreeOperations changes = new ChangesTreeOperations(content);

            Node src = root.GetChildByName("src");
            Node a = src.GetChildByName("a.txt");
            // The checkout is recorded both in the changes tree and on the node. Branch 7 and
            // write size 3 are read back after loading.
            changes.Checkout("/src/a.txt");
            a.Checkout(7, new SEID("me", false));
            a.UpdateWriteLocalInfo(DateTime.UtcNow, 3);

            Node b = root.GetChildByName("b.txt");
            // A move likewise needs the changes-tree entry plus the node moved by hand from root
            // to src under its new name.
            changes.Move("/b.txt", "/src/c.txt");
            root.DeleteChild(b);
            src.AddChild(b, "c.txt");

            root.CreateChild("notes.txt").InitPrivate(DateTime.Now, FileAttributes.Normal);
            // The .plastic folder and the node under it are created last, so lastId is the highest
            // node id, and deserializing must report it as maxNodeId.
            uint lastId = DotPlastic.AddPlasticWkTree(
                DotPlastic.Add(root, ".plastic", DateTime.Now), DateTime.Now).GetNodeId();

            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "workspacecontent");
                // The file is read right after Dispose, so it must be written by then; the
                // one-hour interval is never waited on.
                FrequentlySaveWorkspaceContent.Build(content, file, TimeSpan.FromHours(1)).Dispose();

                WorkspaceContent loaded;
                uint maxNodeId;
                using (FileStream fs = File.OpenRead(file))
                {
                    loaded = DeserializeWorkspaceContent.Deserialize(
                        new WorkspaceInfo("wk", dir), fs, out maxNodeId);
                }

                Assert.Equal(lastId, maxNodeId);
                Assert.Equal(42, loaded.GetChangesetId());
                Assert.Equal("rep:main@local", loaded.GetSelector());

                Node loadedA = Find(loaded, "src", "a.txt");
                Assert.Equal(a.GetNodeId(), loadedA.GetNodeId());
                Assert.True(loadedA.ControlledInfo.IsCheckedOut);
                Assert.Equal(7, loadedA.ControlledInfo.RevInfo.BranchId);
                Assert.Equal(3UL, loadedA.GetFileInfo().FileSize);
                // The hash given at build time survives as the local hash of the checked-out node.
                Assert.Equal("hash-a", loadedA.ControlledInfo.LocalInfo.Hash);

                Node loadedC = Find(loaded, "src", "c.txt");
                Assert.Equal(b.ControlledInfo.RevInfo.ItemId, loadedC.ControlledInfo.RevInfo.ItemId);
                Assert.Null(Find(loaded, "b.txt"));
                Assert.False(Find(loaded, "notes.txt").IsControlled());
                Assert.True(Find(loaded, ".plastic").IsDirectory());

                TreeChangedNode chgRoot = loaded.GetChangesTree();
                Assert.True(TreeWalker.GetNodeForPath("/src/a.txt", chgRoot).CheckedOut);
                // The changes tree keeps the move at its source path, with a reference to
                // /src/c.txt.
                TreeChangedNode movedFrom = TreeWalker.GetNodeForPath("/b.txt", chgRoot);
                Assert.Equal(TreeNodeStatus.MovedSrc, movedFrom.Status);
                Assert.Equal("/src/c.txt", movedFrom.GetMoveReference().GetCmPath());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ChangesTreeUndoesWhatCancelsOut()
        {
            WorkspaceContent content = BuildContent();
            ChangesTreeOperations changes = new ChangesTreeOperations(content);

            changes.Move("/b.txt", "/src/c.txt");
            // Moving back cancels the move, leaving no entry for b.txt and none for src, which
            // held only the destination.
            changes.Move("/src/c.txt", "/b.txt");
            Assert.Null(content.GetChangesTree().GetChildByName("b.txt"));
            Assert.Null(content.GetChangesTree().GetChildByName("src"));

            changes.Move("/b.txt", "/src/c.txt");
            // Deleting a moved item ends as a plain delete at its original path.
            changes.Delete("/src/c.txt");
            Assert.Equal(TreeNodeStatus.Deleted, content.GetChangesTree().GetChildByName("b.txt").Status);
            Assert.Null(changes.FindChangedOnPath("/src/c.txt"));

            changes.Delete("/src");
            Assert.Equal(TreeNodeStatus.Deleted, content.GetChangesTree().GetChildByName("src").Status);
        }

        [Fact]
        public void NodeIdsNeverGoBack()
        {
            uint id = Node.BuildPrivateNode(DateTime.Now, "a", FileAttributes.Normal).GetNodeId();
            // Resetting to 1 after an id was handed out must still give a larger next id.
            NodeId.Init(1);
            Assert.True(Node.BuildPrivateNode(DateTime.Now, "b", FileAttributes.Normal).GetNodeId() > id);
        }

        static Node Find(WorkspaceContent content, params string[] names)
        {
            Node node = content.GetTree();
            foreach (string name in names)
                node = node.GetChildByName(name);
            return node;
        }

        static WorkspaceContent BuildContent()
        {
            RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer("rep", "local");
            Node root = new Node(0);
            InitControlled(root, 1, EnumRevisionType.enDirectory, repSpec, null);

            Node src = root.CreateChild("src");
            InitControlled(src, 2, EnumRevisionType.enDirectory, repSpec, null);
            InitControlled(src.CreateChild("a.txt"), 3, EnumRevisionType.enText, repSpec, "hash-a");
            InitControlled(root.CreateChild("b.txt"), 4, EnumRevisionType.enText, repSpec, "hash-b");

            return new WorkspaceContent(root, 42, "rep:main@local");
        }

        static void InitControlled(
            Node node, long itemId, EnumRevisionType type, RepositorySpec repSpec, string hash)
        {
            // Each revision id is ten times the item id; item 3 (a.txt), for example, gets
            // revision 30. Every revision is 5 bytes, in repository 1 and a day old.
            node.InitControlled(
                DateTime.Now,
                type == EnumRevisionType.enDirectory ? FileAttributes.Directory : FileAttributes.Normal,
                5, repSpec,
                new RevisionInfo
                {
                    Id = itemId * 10, ItemId = itemId, Type = type, Hash = hash, Size = 5,
                    RepId = new RepId(1), Owner = new SEID("owner", false),
                    UtcTimeStamp = DateTime.UtcNow.AddDays(-1)
                },
                null, -1);
        }
    }
}
