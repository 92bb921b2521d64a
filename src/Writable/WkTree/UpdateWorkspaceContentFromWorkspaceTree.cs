/*
 * Reads exactly wkTreeLength bytes of the file into memory, parses them into a tree of Item
 * records and then walks that tree side by side with the loaded node tree, starting from the root.
 * The first byte picks the parser: ReadCurrent follows fixed-size records that index into tables
 * read by ReadWorkspaceTree, and ReadLegacy reads a recursive serialized form. Apply recurses into
 * nodes that already exist, and Create builds whole new subtrees. Both use WithCheckout to mark
 * items that the changes tree lists as checked out. A single Context carries the changes tree and
 * the caller's three collections through the recursion, and they are appended to as nodes are
 * visited.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.DataStore;
using Codice.CM.WorkspaceServer.DataStore.WkTree;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.WkTree
{
    /// <summary>
    /// Applies a workspace tree file written by a client (in either layout) to the loaded
    /// workspace: controlled nodes take the revisions the file gives, items new in the file are
    /// created, and controlled items missing from it are removed. Private nodes are left alone.
    /// A checked-out item that is no longer checked out loses its local content. The caller holds
    /// the workspace write lock.
    /// </summary>
    internal static class UpdateWorkspaceContentFromWorkspaceTree
    {
        /// <summary>
        /// nodesToUpdate gets the nodes whose revision changed and the directories that lost
        /// items; nodesToCleanup the nodes created; parentsCache the parent of every node reached.
        /// </summary>
        internal static void Update(
            WorkspaceInfo wkInfo,
            WorkspaceContent wkContent,
            int wkTreeLength,
            FileStream fileStream,
            byte[] buffer,
            List<Node> nodesToUpdate,
            List<Node> nodesToCleanup,
            Dictionary<Node, Node> parentsCache,
            IDeleteCheckoutLocalData deleteLocalData)
        {
            // The caller's buffer is reused when it is large enough, so data may be longer than
            // the tree; that is why both parsers also get the length.
            byte[] data = buffer.Length >= wkTreeLength ? buffer : new byte[wkTreeLength];

            int read = 0;
            // Read can return fewer bytes than asked, so it is called until the whole length is
            // in; a zero return means the file ended early, and the throw happens before any node
            // is touched.
            while (read < wkTreeLength)
            {
                int count = fileStream.Read(data, read, wkTreeLength - read);
                if (count == 0)
                    throw new EndOfStreamException("The workspace tree file is incomplete.");
                read += count;
            }

            long changesetId;
            // A first byte equal to CURRENT_LAYOUT selects the indexed layout; any other value is
            // read as the legacy layout.
            Item rootItem = data[0] == CURRENT_LAYOUT ?
                ReadCurrent(data, wkTreeLength, out changesetId) :
                ReadLegacy(data, wkTreeLength, out changesetId);

            Context context = new Context(
                wkContent.GetChangesTree(), nodesToUpdate, nodesToCleanup, parentsCache, deleteLocalData);

            // The walk starts at the root node with the cm path "/", and child paths are built
            // from it.
            Apply(wkContent.GetTree(), rootItem, "/", context);

            // Update is called only when the file's changeset differs, and it is given back the
            // same tree and selector.
            if (changesetId != wkContent.GetChangesetId())
                wkContent.Update(wkContent.GetTree(), changesetId, wkContent.GetSelector());
        }

        static void Apply(Node node, Item item, string cmPath, Context context)
        {
            Node.Controlled current = node.ControlledInfo;
            // WithCheckout may set the checkout flag on the Item's own RevisionInfo, so updated
            // and item.Controlled are the same object.
            Node.Controlled updated = WithCheckout(item.Controlled, cmPath, context.ChangesTree);

            if (!IsSameRevision(current, updated))
            {
                // A checkout that is lost (the node was checked out, the file says it is not)
                // drops the node's local data before its info is replaced; a node with no
                // controlled info never hits this.
                if (current != null && current.IsCheckedOut && !updated.IsCheckedOut)
                    context.DeleteLocalData.Delete(node.GetNodeId());

                node.SetControlledInfo(
                    updated.RepSpec, updated.RevInfo, updated.Xlink,
                    updated.FsProtection, updated.LocalInfo);

                // Files that end up not checked out keep their own last write time but take the
                // size of the new revision.
                if (!item.IsDirectory && !updated.IsCheckedOut)
                    node.UpdateWriteLocalInfo(node.GetUtcLastWriteTime(), updated.RevInfo.Size);

                // Each node is visited once per walk, so this line cannot add a node twice; the
                // removal loop below guards against adding it again.
                context.NodesToUpdate.Add(node);
            }

            if (!item.IsDirectory)
                return;

            // Uses the path comparer, so whether "A.txt" and "a.txt" count as one name depends on
            // that comparer.
            HashSet<string> names = new HashSet<string>(PathHelper.GetPathComparer());

            foreach (Item childItem in item.Children)
            {
                names.Add(childItem.Name);
                // Avoids a doubled slash at the root: "/" with "a" gives "/a", while "/a" with "b"
                // gives "/a/b".
                string childPath = cmPath == "/" ? "/" + childItem.Name : cmPath + "/" + childItem.Name;

                Node child = node.GetChildByName(childItem.Name);

                // An item with no node of that name is created with its whole subtree; only the
                // top created node goes to NodesToCleanup, and its descendants reach only
                // ParentsCache.
                if (child == null)
                {
                    child = node.CreateChild(childItem.Name);
                    context.ParentsCache[child] = node;
                    Create(child, childItem, childPath, context);
                    context.NodesToCleanup.Add(child);
                    continue;
                }

                // The parent is recorded before recursing, so every node reached has its entry by
                // the time the walk ends.
                context.ParentsCache[child] = node;
                Apply(child, childItem, childPath, context);
            }

            // Controlled children whose names are not in the file are removed; children created
            // above are in names, so this loop keeps them.
            foreach (Node child in node.GetControlledChildren())
            {
                if (names.Contains(child.Name))
                    continue;

                // A removed child that was checked out also loses its local data.
                if (child.ControlledInfo.IsCheckedOut)
                    context.DeleteLocalData.Delete(child.GetNodeId());

                node.DeleteChild(child);

                // Contains keeps the directory in the list at most once, even when it loses
                // several children or was already added for a revision change.
                if (!context.NodesToUpdate.Contains(node))
                    context.NodesToUpdate.Add(node);
            }
        }

        /// <summary>
        /// New nodes take the local current time as their time and get directory attributes, or
        /// file attributes derived from the revision type.
        /// </summary>
        static void Create(Node node, Item item, string cmPath, Context context)
        {
            Node.Controlled controlled = WithCheckout(item.Controlled, cmPath, context.ChangesTree);

            node.InitControlled(
                DateTime.Now,
                item.IsDirectory ?
                    FileAttributes.Directory :
                    GetFileAttributes.FromEnumRevisionType(controlled.RevInfo.Type),
                controlled.RevInfo.Size,
                controlled.RepSpec,
                controlled.RevInfo,
                controlled.Xlink,
                controlled.FsProtection);

            foreach (Item childItem in item.Children)
            {
                Node child = node.CreateChild(childItem.Name);
                context.ParentsCache[child] = node;
                // cmPath here is never "/", because Create is only called for a child path, so
                // plain concatenation gives no doubled slash.
                Create(child, childItem, cmPath + "/" + childItem.Name, context);
            }
        }

        /// <summary>
        /// The current layout keeps no checkout: the changes tree tells it, and the revision
        /// becomes the checked-out one's parent, as Node.Controlled.Checkout makes it.
        /// </summary>
        static Node.Controlled WithCheckout(
            Node.Controlled controlled, string cmPath, TreeChangedNode changesTree)
        {
            if (controlled.IsCheckedOut)
                return controlled;

            // A path with no entry in the changes tree comes back null and keeps the item as the
            // file gives it.
            TreeChangedNode changed = TreeWalker.GetNodeForPath(cmPath, changesTree);

            if (changed == null || !changed.CheckedOut)
                return controlled;

            // For example, revision 42 becomes checked out with ParentId 42; the Item's
            // RevisionInfo is changed in place and the same object is returned.
            controlled.RevInfo.CheckedOut = true;
            controlled.RevInfo.ParentId = controlled.RevInfo.Id;
            return controlled;
        }

        static bool IsSameRevision(Node.Controlled current, Node.Controlled updated)
        {
            // A node with no controlled info always counts as changed, so it takes the file's
            // info.
            if (current == null)
                return false;

            RevisionInfo a = current.RevInfo;
            RevisionInfo b = updated.RevInfo;

            // Size, timestamp, repository, protection and local info are not compared. The last
            // clause reads updated.Xlink only when current.Xlink is non-null, and the clause
            // before it has then required updated.Xlink to be non-null as well.
            return a.Id == b.Id && a.ItemId == b.ItemId && a.BranchId == b.BranchId &&
                a.Changeset == b.Changeset && a.CheckedOut == b.CheckedOut && a.Hash == b.Hash &&
                (current.Xlink == null) == (updated.Xlink == null) &&
                (current.Xlink == null || current.Xlink.ChangesetId == updated.Xlink.ChangesetId);
        }

        static unsafe Item ReadCurrent(byte[] data, int length, out long changesetId)
        {
            // Gives the changeset and the tables that the records index into: names, repositories,
            // SEIDs and xlink strings.
            ReadWorkspaceTree indexes = new ReadWorkspaceTree(new MemoryStream(data, 0, length));
            changesetId = indexes.ChangesetId;

            // Pins the array so the raw pointer stays valid while records are read.
            fixed (byte* dataPtr = data)
            {
                int offset = WriteWorkspaceTree.HEADER_SIZE;

                int childrenCount;
                Item root = ReadRecord(dataPtr, ref offset, indexes, out childrenCount);

                // Records are in breadth-first order. For example, a root holding directory a (two
                // children) and file b is stored as root, a, b, then a's two children, so each
                // dequeued directory reads the next childrenCount records.
                Queue<KeyValuePair<Item, int>> directories = new Queue<KeyValuePair<Item, int>>();
                directories.Enqueue(new KeyValuePair<Item, int>(root, childrenCount));

                while (directories.Count > 0)
                {
                    KeyValuePair<Item, int> directory = directories.Dequeue();

                    for (int i = 0; i < directory.Value; i++)
                    {
                        Item child = ReadRecord(dataPtr, ref offset, indexes, out childrenCount);
                        directory.Key.Children.Add(child);

                        // Files and empty directories are not queued, because no records follow
                        // for them.
                        if (child.IsDirectory && childrenCount > 0)
                            directories.Enqueue(new KeyValuePair<Item, int>(child, childrenCount));
                    }
                }

                return root;
            }
        }

        static unsafe Item ReadRecord(
            byte* dataPtr, ref int offset, ReadWorkspaceTree indexes, out int childrenCount)
        {
            // Reinterprets the bytes at offset as one fixed-size record; the variable part that
            // follows depends on the node type.
            RawWorkspaceTreeNode raw = *(RawWorkspaceTreeNode*)(dataPtr + offset);
            offset += WriteWorkspaceTree.NODE_SIZE;

            KeyValuePair<RepositorySpec, RepId> repository = indexes.Repositories[raw.RepositoryIndex];

            RevisionInfo revInfo = new RevisionInfo
            {
                Id = raw.RevisionId,
                ParentId = raw.RevisionParentId,
                ItemId = raw.RevisionItemId,
                Type = (EnumRevisionType)raw.RevisionType,
                Size = raw.RevisionSize,
                UtcTimeStamp = new DateTime(raw.RevisionDateTimeUtcTicks, DateTimeKind.Utc),
                Changeset = raw.RevisionChangesetId,
                BranchId = raw.RevisionBranchId,
                RepId = repository.Value,
                Owner = new SEID(indexes.Seids[raw.RevisionSeidDataIndex], false),
                Hash = WriteWorkspaceTree.ConvertByteArrayToHash(&raw.RevisionHash.FixedElementField)
            };

            WorkspaceTreeNodeType type = (WorkspaceTreeNodeType)raw.Type;
            FileLocalInfo localInfo = null;
            ClientXlink xlink = null;
            childrenCount = 0;

            // Normal nodes carry file local info and have no child count; every other type has a
            // 4-byte child count, and xlink types also have xlink data after it.
            if (type == WorkspaceTreeNodeType.Normal)
            {
                localInfo = WriteWorkspaceTree.ReadFileLocalInfo(dataPtr, ref offset);
            }
            else
            {
                childrenCount = *(int*)(dataPtr + offset);
                offset += 4;

                if (type != WorkspaceTreeNodeType.Directory)
                {
                    xlink = WriteWorkspaceTree.ReadXlink(
                        dataPtr, ref offset, indexes.XlinkStrings,
                        type == WorkspaceTreeNodeType.WritableXlink);
                }
            }

            // Every non-Normal type, xlinks included, is treated as a directory, so Apply also
            // walks an xlink's children.
            return new Item(
                indexes.Names[raw.NameIndex],
                type != WorkspaceTreeNodeType.Normal,
                new Node.Controlled(repository.Key, revInfo, xlink, raw.FsProtection, localInfo));
        }

        static Item ReadLegacy(byte[] data, int length, out long changesetId)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(new MemoryStream(data, 0, length));

            // The leading string and byte are read only to move past them; the changeset follows.
            reader.ReadString();
            reader.ReadByte();
            changesetId = reader.ReadInt64();

            List<RepositorySpec> repSpecs = RepSpecDataStore.ReadRepSpecs(reader);
            List<SEID> seids = SeidDataStore.ReadSeids(reader);

            // After the repository spec and SEID tables, the nodes are stored depth-first, each
            // node's fields followed by its children.
            return ReadLegacyNode(reader, repSpecs, seids);
        }

        static Item ReadLegacyNode(
            PlasticBinaryReader reader, List<RepositorySpec> repSpecs, List<SEID> seids)
        {
            NodeType nodeType;
            string name = StorableNodeTranslator.GetName(reader.ReadString(), out nodeType);

            FileLocalInfo localInfo = WriteLegacyWorkspaceTree.ReadFileLocalInfo(reader);
            short repSpecIndex = reader.ReadInt16();
            RevisionInfo revInfo = Node.DeserializeNode.DeserializeRevInfo(reader, seids);
            int fsProtection = reader.ReadInt32();

            // Only non-Normal node types have xlink data.
            ClientXlink xlink = nodeType == NodeType.Normal ? null :
                WriteLegacyWorkspaceTree.ReadXlink(reader, repSpecs, nodeType == NodeType.WritableXlink);

            Item result = new Item(
                name,
                xlink != null || revInfo.Type == EnumRevisionType.enDirectory,
                new Node.Controlled(
                    repSpecIndex < 0 ? null : repSpecs[repSpecIndex],
                    revInfo, xlink, fsProtection, localInfo));

            // The child count comes after the node's own fields; each child is read fully, with
            // its descendants, before the next one.
            uint childrenCount = reader.ReadUInt32();
            for (uint i = 0; i < childrenCount; i++)
                result.Children.Add(ReadLegacyNode(reader, repSpecs, seids));

            return result;
        }

        /// <summary>
        /// The value of the first byte that selects ReadCurrent.
        /// </summary>
        const byte CURRENT_LAYOUT = 1;

        /// <summary>
        /// One parsed entry of the tree file; its Children list is filled by the reader that
        /// creates it.
        /// </summary>
        class Item
        {
            internal readonly string Name;
            internal readonly bool IsDirectory;
            internal readonly Node.Controlled Controlled;
            internal readonly List<Item> Children = new List<Item>();

            internal Item(string name, bool bIsDirectory, Node.Controlled controlled)
            {
                Name = name;
                IsDirectory = bIsDirectory;
                Controlled = controlled;
            }
        }

        /// <summary>
        /// Bundles the state shared by the whole walk, so the recursion passes one argument; the
        /// lists and the dictionary belong to the caller and are only appended to.
        /// </summary>
        class Context
        {
            internal readonly TreeChangedNode ChangesTree;
            internal readonly List<Node> NodesToUpdate;
            internal readonly List<Node> NodesToCleanup;
            internal readonly Dictionary<Node, Node> ParentsCache;
            internal readonly IDeleteCheckoutLocalData DeleteLocalData;

            internal Context(
                TreeChangedNode changesTree,
                List<Node> nodesToUpdate,
                List<Node> nodesToCleanup,
                Dictionary<Node, Node> parentsCache,
                IDeleteCheckoutLocalData deleteLocalData)
            {
                ChangesTree = changesTree;
                NodesToUpdate = nodesToUpdate;
                NodesToCleanup = nodesToCleanup;
                ParentsCache = parentsCache;
                DeleteLocalData = deleteLocalData;
            }
        }
    }
}
