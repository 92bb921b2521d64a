/*
 * Writes a controlled workspace tree to a stream in one of two formats. The main path packs each
 * node as a fixed-size raw record into a caller-supplied byte buffer using unsafe pointer writes.
 * It walks the tree breadth first and flushes the buffer to the file whenever a margin check says
 * the next writes might not fit. It then hands the partly filled buffer and four shared lookup
 * indexes to WriteNonTreeContent. Node records refer to names, repositories, owner data and xlink
 * roots by index into those shared tables. The nested Legacy class instead writes through a binary
 * writer: it first collects distinct repository specs and owner SEIDs into tables, then writes
 * nodes depth first, each followed by its child count.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace PlasticFs.Writable.WkTree
{
    internal static class SerializeWorkspaceContentAsWorkspaceTree
    {
        internal static void Serialize(
            Tree.Node tree,
            long changesetId,
            FileStream file,
            byte[] dataBuffer)
        {
            // The four indexes live for one Serialize call and are shared by every WriteNode call,
            // so the index values stored in node records match the tables written afterwards.
            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.RepositoryIndex repositoryIndex =
                new Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.RepositoryIndex(10);

            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.NameIndex nameIndex =
                new Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.NameIndex(10000);

            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.ShortStringIndex seidDataIndex =
                new Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.ShortStringIndex(100);

            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.ShortStringIndex xlinkRootIndex =
                new Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.ShortStringIndex(10);

            // Node data starts at buffer offset 49, leaving the first 49 bytes ahead of it. The
            // returned value is the buffer fill level after the last node, which may be lower than
            // 49 if a flush happened.
            int consumedBytes = WriteTreeNodes(
                tree,
                dataBuffer,
                49,
                repositoryIndex,
                nameIndex,
                seidDataIndex,
                xlinkRootIndex,
                file);

            // Runs after the node pass because it gets the indexes that WriteNode queried for
            // every node. It also receives the unflushed tail of the buffer.
            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.WriteNonTreeContent(
                dataBuffer,
                consumedBytes,
                changesetId,
                repositoryIndex,
                nameIndex,
                seidDataIndex,
                xlinkRootIndex,
                file);
        }

        /// <summary>
        /// Returns the new fill level of dataBuffer. Bytes before that offset have not yet reached
        /// the file. With a null tree it writes nothing and returns dataOffset unchanged.
        /// </summary>
        static unsafe int WriteTreeNodes(
            Tree.Node tree,
            byte[] dataBuffer,
            int dataOffset,
            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.RepositoryIndex repositoryIndex,
            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.NameIndex nameIndex,
            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.ShortStringIndex seidDataIndex,
            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.ShortStringIndex xlinkRootIndex,
            FileStream file)
        {
            if (tree == null)
                return dataOffset;

            // Pins the buffer so WriteNode can write raw structs through a pointer. Every flush
            // below writes from this same array and resets the offset, so the pointer stays valid
            // for the whole walk.
            fixed (byte* dataPtr = dataBuffer)
            {
                // Before the root record is written, checks a fixed margin against the remaining
                // space. If it does not fit, the pending bytes from offset 0 are written to the
                // file and writing restarts at offset 0.
                if (Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.NeedFlushDataToFile(
                        dataOffset,
                        dataBuffer.Length,
                        74))
                {
                    file.Write(dataBuffer, 0, dataOffset);
                    dataOffset = 0;
                }

                WriteNode(
                    tree, dataPtr, dataBuffer, ref dataOffset,
                    repositoryIndex, nameIndex, seidDataIndex, xlinkRootIndex, file);

                // A root with no controlled children is written alone. Its child count, written by
                // WriteNode, is what tells a reader that nothing follows.
                if (tree.GetControlledChildrenCount() == 0)
                {
                    return dataOffset;
                }

                System.Collections.Generic.Queue<Tree.Node> directoryQueue =
                    new System.Collections.Generic.Queue<Tree.Node>();

                directoryQueue.Enqueue(tree);

                // Level-order walk. Each dequeued directory's children are written as one
                // contiguous block, and blocks appear in the order their parents were written. A
                // reader can therefore match blocks to parents by using the child counts.
                while (directoryQueue.Count > 0)
                {
                    Tree.Node currentDirectory = directoryQueue.Dequeue();

                    System.Collections.Generic.List<Tree.Node> children =
                        currentDirectory.GetControlledChildren();

                    // Assume the worst case of nodes with long names
                    if (Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.NeedFlushDataToFile(
                            dataOffset,
                            dataBuffer.Length,
                            106 * children.Count))
                    {
                        // The flush check is done once per directory, for its whole child block.
                        // Individual children inside the loop are not checked.
                        file.Write(dataBuffer, 0, dataOffset);
                        dataOffset = 0;
                    }

                    foreach (Tree.Node child in children)
                    {
                        WriteNode(
                            child,
                            dataPtr,
                            dataBuffer,
                            ref dataOffset,
                            repositoryIndex,
                            nameIndex,
                            seidDataIndex,
                            xlinkRootIndex,
                            file);

                        // Only directories with at least one controlled child are queued. An empty
                        // directory still has its record and a zero child count, but no block.
                        if (!child.IsDirectory())
                            continue;

                        if (child.GetControlledChildrenCount() == 0)
                            continue;

                        directoryQueue.Enqueue(child);
                    }
                }
            }

            // Reached after the queue drains. Any bytes still in the buffer are left for the
            // caller to write.
            return dataOffset;
        }

        /// <summary>
        /// Writes one node at dataOffset and advances it. Every node gets a 70-byte raw record.
        /// Normal nodes then get their local info. Other node types get a 4-byte controlled-child
        /// count, and xlink types also get xlink data written after that count.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static unsafe void WriteNode(
            Tree.Node node,
            byte* dataPtr,
            byte[] dataBuffer,
            ref int dataOffset,
            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.RepositoryIndex repositoryIndex,
            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.NameIndex nameIndex,
            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.ShortStringIndex seidDataIndex,
            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.ShortStringIndex xlinkRootIndex,
            FileStream file)
        {
            // All record fields come from the node's controlled info. Name, repository, owner data
            // and hash are turned into index or byte form rather than being stored directly.
            Tree.Node.Controlled controllingXlink = node.ControlledInfo;

            Codice.CM.WorkspaceServer.DataStore.WkTree.RawWorkspaceTreeNode rawNode = new Codice.CM.WorkspaceServer.DataStore.WkTree.RawWorkspaceTreeNode();
            rawNode.Type = GetNodeType(controllingXlink);
            rawNode.NameIndex = nameIndex.GetIndex(node.Name);
            rawNode.FsProtection = controllingXlink.FsProtection;
            rawNode.RepositoryIndex = repositoryIndex.GetRepositoryIndex(controllingXlink.RepSpec, controllingXlink.RevInfo.RepId);
            // Revision, parent, item, changeset and branch ids are narrowed to 32-bit ints by
            // these casts.
            rawNode.RevisionId = (int)controllingXlink.RevInfo.Id;
            rawNode.RevisionParentId = (int)controllingXlink.RevInfo.ParentId;
            rawNode.RevisionItemId = (int)controllingXlink.RevInfo.ItemId;
            rawNode.RevisionType = (byte)controllingXlink.RevInfo.Type;
            rawNode.RevisionSize = controllingXlink.RevInfo.Size;
            rawNode.RevisionDateTimeUtcTicks = controllingXlink.RevInfo.UtcTimeStamp.Ticks;
            rawNode.RevisionChangesetId = (int)controllingXlink.RevInfo.Changeset;
            rawNode.RevisionBranchId = (int)controllingXlink.RevInfo.BranchId;
            rawNode.RevisionSeidDataIndex = seidDataIndex.GetIndex(controllingXlink.RevInfo.Owner.Data);
            // The hash is converted directly into the struct's fixed-size inline buffer, so the
            // record stays a single blittable value.
            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.ConvertHashToByteArray(
                controllingXlink.RevInfo.Hash,
                &rawNode.RevisionHash.FixedElementField);

            // The record is built on the stack and then copied into the pinned buffer with a
            // single struct assignment at the current offset.
            Codice.CM.WorkspaceServer.DataStore.WkTree.RawWorkspaceTreeNode* dataNodePtr =
                (Codice.CM.WorkspaceServer.DataStore.WkTree.RawWorkspaceTreeNode*)(dataPtr + dataOffset);
            *dataNodePtr = rawNode;
            dataOffset += 70;

            // Normal nodes have no children in this format, so no child count is written for them.
            if (rawNode.Type == (byte)Codice.CM.WorkspaceServer.DataStore.WkTree.WorkspaceTreeNodeType.Normal)
            {
                Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.WriteFileLocalInfo(
                    controllingXlink.LocalInfo,
                    dataPtr,
                    ref dataOffset);
                return;
            }

            // The count written is the number of controlled children, which matches the number of
            // records TreeNodes writes in this node's child block.
            int* dataNumberChildrenPtr = (int*)(dataPtr + dataOffset);
            *dataNumberChildrenPtr = node.GetControlledChildrenCount();
            dataOffset += 4;

            if (rawNode.Type == (byte)Codice.CM.WorkspaceServer.DataStore.WkTree.WorkspaceTreeNodeType.Directory)
                return;

            // Both xlink types reach this point. WriteXlink gets the buffer and the file as well
            // as the pointer and offset.
            Codice.CM.WorkspaceServer.DataStore.WkTree.WriteWorkspaceTree.WriteXlink(
                controllingXlink.Xlink,
                dataPtr,
                dataBuffer,
                ref dataOffset,
                xlinkRootIndex,
                file);
        }

        /// <summary>
        /// Chooses the record type. Without an xlink, only a directory revision type gives
        /// Directory; every other revision type gives Normal. With an xlink, the revision type is
        /// ignored and only the Writable flag decides between WritableXlink and Xlink.
        /// </summary>
        static byte GetNodeType(Tree.Node.Controlled controlledInfo)
        {
            if (controlledInfo.Xlink == null)
            {
                return controlledInfo.RevInfo.Type != Codice.CM.Common.EnumRevisionType.enDirectory ?
                    ((byte)Codice.CM.WorkspaceServer.DataStore.WkTree.WorkspaceTreeNodeType.Normal) :
                    ((byte)Codice.CM.WorkspaceServer.DataStore.WkTree.WorkspaceTreeNodeType.Directory);
            }

            return controlledInfo.Xlink.Writable ?
                ((byte)Codice.CM.WorkspaceServer.DataStore.WkTree.WorkspaceTreeNodeType.WritableXlink) :
                ((byte)Codice.CM.WorkspaceServer.DataStore.WkTree.WorkspaceTreeNodeType.Xlink);
        }

        /// <summary>
        /// Older stream format. Repository and owner tables are written before any node, so node
        /// records can refer to them by position.
        /// </summary>
        internal static class Legacy
        {
            /// <summary>
            /// One shared options value is used for every local-info and xlink write in this
            /// format.
            /// </summary>
            static readonly Codice.CM.WorkspaceServer.DataStore.WkTree.LegacyWorkspaceTreeOptions.Options TreeVersionOptions =
                Codice.CM.WorkspaceServer.DataStore.WkTree.LegacyWorkspaceTreeOptions.DEFAULT_OPTIONS;

            /// <summary>
            /// The writer is closed in the finally block even when writing fails partway.
            /// </summary>
            internal static void Serialize(
                Tree.Node tree,
                long changesetId,
                Stream stream)
            {
                Codice.CM.Common.Serialization.PlasticBinaryWriter writer =
                    new Codice.CM.Common.Serialization.PlasticBinaryWriter(stream);

                try
                {
                    writer.WriteString("Plastic SCM wktree file");

                    // The fixed header string and this byte open the file, ahead of the changeset
                    // id and the tables.
                    writer.WriteByte((byte)8);

                    System.Collections.Generic.List<Codice.CM.Common.RepositorySpec> repSpecs =
                        new System.Collections.Generic.List<Codice.CM.Common.RepositorySpec>();

                    System.Collections.Generic.List<Codice.CM.Common.SEID> seids =
                        new System.Collections.Generic.List<Codice.CM.Common.SEID>();

                    // Must run before WriteNode: the list positions set here are the indexes
                    // written into node records.
                    LookForSeidsAndRepSpecs(tree, repSpecs, seids);

                    writer.WriteInt64(changesetId);
                    Codice.CM.WorkspaceServer.RepSpecDataStore.WriteRepSpecs(writer, repSpecs);
                    Codice.CM.WorkspaceServer.SeidDataStore.WriteSeids(writer, seids);

                    WriteNode(writer, tree, repSpecs, seids);

                    // Written after the root node's subtree, ending the node section.
                    writer.WriteInt32(0);

                    writer.Flush();
                }
                finally
                {
                    writer.Close();
                }
            }

            /// <summary>
            /// Pre-order recursive write, so recursion depth grows with tree depth. Each node is
            /// written as name, local info, repository index, revision info, protection, optional
            /// xlink, and then child count followed by its children.
            /// </summary>
            static void WriteNode(
                Codice.CM.Common.Serialization.PlasticBinaryWriter writer,
                Tree.Node node,
                System.Collections.Generic.List<Codice.CM.Common.RepositorySpec> repSpecs,
                System.Collections.Generic.List<Codice.CM.Common.SEID> seids)
            {
                Codice.CM.WorkspaceServer.DataStore.NodeType nodeType =
                    GetNodeTypeFromInstanceType(node);

                // The stored name depends on the node type from GetNodeTypeFromInstanceType, which
                // only tells normal nodes apart from the two xlink kinds.
                string storableName = Codice.CM.WorkspaceServer.DataStore.StorableNodeTranslator.GetStorableName(node.Name, nodeType);
                writer.WriteString(storableName);

                Tree.Node.Controlled controllingXlink = node.ControlledInfo;

                Codice.CM.WorkspaceServer.DataStore.WkTree.WriteLegacyWorkspaceTree.WriteFileLocalInfo(
                    writer,
                    controllingXlink.LocalInfo,
                    TreeVersionOptions);

                // Position in the collected list, stored as a 16-bit value. IndexOf compares
                // entries using the same equality that Contains used when the list was built.
                writer.WriteInt16((short)repSpecs.IndexOf(controllingXlink.RepSpec));

                Tree.Node.SerializeNode.SerializeRevInfo(
                    writer,
                    controllingXlink,
                    seids);

                writer.WriteInt32(controllingXlink.FsProtection);

                if (controllingXlink.Xlink != null)
                {
                    Codice.CM.WorkspaceServer.DataStore.WkTree.WriteLegacyWorkspaceTree.WriteXlink(
                        writer,
                        repSpecs,
                        controllingXlink.Xlink,
                        TreeVersionOptions);
                }

                System.Collections.Generic.List<Tree.Node> children =
                    node.GetControlledChildren();

                // A null child list is written as a zero count, the same as an empty list.
                if (children == null)
                {
                    writer.WriteUInt32(0);
                    return;
                }

                writer.WriteUInt32((uint)children.Count);
                foreach (Tree.Node child in children)
                {
                    WriteNode(writer, child, repSpecs, seids);
                }
            }

            /// <summary>
            /// Iterative depth-first walk using an explicit stack, which fills both lists without
            /// duplicates. It adds each node's repository spec, the repository spec of its xlink if
            /// it has one, and its owner SEID if that is not null. Lookups are linear List.Contains
            /// calls.
            /// </summary>
            internal static void LookForSeidsAndRepSpecs(
                Tree.Node tree,
                System.Collections.Generic.List<Codice.CM.Common.RepositorySpec> repSpecs,
                System.Collections.Generic.List<Codice.CM.Common.SEID> seids)
            {
                System.Collections.Generic.Stack<Tree.Node> nodes =
                    new System.Collections.Generic.Stack<Tree.Node>();

                nodes.Push(tree);

                while (nodes.Count > 0)
                {
                    Tree.Node node = nodes.Pop();

                    Tree.Node.Controlled controlling = node.ControlledInfo;

                    // A node without controlled info is skipped together with its whole subtree,
                    // because its children are never pushed.
                    if (controlling == null)
                        continue;

                    Codice.CM.Common.RepositorySpec repSpec = controlling.RepSpec;
                    if (!repSpecs.Contains(repSpec))
                    {
                        repSpecs.Add(repSpec);
                    }

                    Codice.Client.Commands.Xlinks.ClientXlink xlink = controlling.Xlink;
                    if (xlink != null)
                    {
                        if (!repSpecs.Contains(xlink.RepSpec))
                            repSpecs.Add(xlink.RepSpec);
                    }

                    Codice.CM.Common.SEID seid = controlling.RevInfo.Owner;
                    if (seid != null)
                    {
                        if (!seids.Contains(seid))
                            seids.Add(seid);
                    }

                    // Children come from a copy of the child list. Uncontrolled children are not
                    // pushed, so they and their subtrees add nothing to the tables.
                    System.Collections.Generic.List<Tree.Node> children = node.GetChildrenCopy();
                    if (children == null)
                        continue;

                    foreach (Tree.Node child in children)
                    {
                        if (!child.IsControlled())
                            continue;

                        nodes.Push(child);
                    }
                }
            }

            /// <summary>
            /// Looks only at the xlink: no xlink gives Normal, even for directories, and the
            /// Writable flag picks between the two xlink types.
            /// </summary>
            static Codice.CM.WorkspaceServer.DataStore.NodeType GetNodeTypeFromInstanceType(Tree.Node node)
            {
                Codice.Client.Commands.Xlinks.ClientXlink xlink = node.ControlledInfo.Xlink;
                if (xlink == null)
                {
                    return Codice.CM.WorkspaceServer.DataStore.NodeType.Normal;
                }

                if (xlink.Writable)
                {
                    return Codice.CM.WorkspaceServer.DataStore.NodeType.WritableXlink;
                }

                return Codice.CM.WorkspaceServer.DataStore.NodeType.Xlink;
            }
        }
    }
}
