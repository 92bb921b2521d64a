/*
 * Saves and restores the workspace node tree in a binary form known only to these two nested
 * classes, so every write in SerializeNode has a matching read at the same position in
 * DeserializeNode. Before writing nodes, the caller runs CollectRepSpecsAndSeids and writes the
 * two lists it fills. Nodes then store list positions instead of whole repository specs and seids,
 * and the reader must be given the same lists in the same order. Nullable values go out as a
 * one-byte flag, followed by the value only when the flag is 1. Any change to field order or width
 * has to be made on both sides together.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticFs.Writable.Tree
{
    public partial class Node
    {
        /// <summary>
        /// Writes a node and everything under it, depth-first, each node followed by its child
        /// count and its children. Repository specs and seids are written as their positions in
        /// lists that the caller writes beforehand (see CollectRepSpecsAndSeids).
        /// </summary>
        internal static class SerializeNode
        {
            /// <summary>
            /// Recurses once per tree level, so the call depth equals the depth of the tree. Each
            /// node is laid out as: uint32 id, name, uint32 attributes, int64 size, int64 creation
            /// time, int64 last write time, the controlled flag and block, uint32 child count, then
            /// each child in full.
            /// </summary>
            internal static void Serialize(
                PlasticBinaryWriter writer,
                Node node,
                List<RepositorySpec> repSpecs,
                List<SEID> seids)
            {
                FileInfo fileInfo = node.GetFileInfo();

                writer.WriteUInt32(node.GetNodeId());
                writer.WriteString(node.Name);
                writer.WriteUInt32(fileInfo.FileAttributes);
                // The size is unsigned in the node but goes out as int64; the reader casts it
                // back, so the bits round-trip unchanged.
                writer.WriteInt64((long)fileInfo.FileSize);
                writer.WriteInt64(fileInfo.CreationTime);
                writer.WriteInt64(fileInfo.LastWriteTime);

                Controlled controlled = node.ControlledInfo;
                WriteFlag(writer, controlled != null);

                if (controlled != null)
                    SerializeControlled(writer, controlled, repSpecs, seids);

                // The count comes from the same copy that the loop walks, so the number written
                // matches the number of children that follow.
                List<Node> children = node.GetChildrenCopy();
                writer.WriteUInt32((uint)children.Count);

                foreach (Node child in children)
                    Serialize(writer, child, repSpecs, seids);
            }

            /// <summary>
            /// An owner missing from seids gets -1 from IndexOf, exactly like a null owner, and so
            /// reads back as null.
            /// </summary>
            internal static void SerializeRevInfo(
                PlasticBinaryWriter writer,
                Controlled controlled,
                List<SEID> seids)
            {
                RevisionInfo revInfo = controlled.RevInfo;

                writer.WriteInt64(revInfo.Id);
                writer.WriteInt64(revInfo.ItemId);
                writer.WriteInt64(revInfo.ParentId);
                writer.WriteInt64(revInfo.BranchId);
                writer.WriteInt64(revInfo.Changeset);

                // RepId is optional: a flag, then its two uint32 parts in the order
                // DeserializeRevInfo passes them to the RepId constructor.
                WriteFlag(writer, revInfo.RepId != null);
                if (revInfo.RepId != null)
                {
                    writer.WriteUInt32(revInfo.RepId.Id);
                    writer.WriteUInt32(revInfo.RepId.DeprecatedModuleId);
                }

                writer.WriteInt64(revInfo.Size);
                WriteNullableString(writer, revInfo.Hash);
                // The revision type is narrowed to one byte, and the reader casts that byte back
                // to EnumRevisionType.
                writer.WriteByte((byte)revInfo.Type);
                writer.WriteInt32(revInfo.Owner == null ? -1 : seids.IndexOf(revInfo.Owner));
                // Only the ticks are stored; the reader rebuilds the value with DateTimeKind.Utc.
                writer.WriteInt64(revInfo.UtcTimeStamp.Ticks);
                WriteFlag(writer, revInfo.CheckedOut);
            }

            /// <summary>
            /// Gathers every repository spec (xlink targets too) and owner seid under the node,
            /// private subtrees included, each once.
            /// </summary>
            internal static void CollectRepSpecsAndSeids(
                Node tree, List<RepositorySpec> repSpecs, List<SEID> seids)
            {
                // An explicit stack walks the tree, so a deep tree does not grow the call stack.
                // The visit order differs from Serialize, but only list membership matters here,
                // because Serialize looks positions up with IndexOf.
                Stack<Node> pending = new Stack<Node>();
                pending.Push(tree);

                while (pending.Count > 0)
                {
                    Node node = pending.Pop();
                    Controlled controlled = node.ControlledInfo;

                    if (controlled != null)
                    {
                        // The lists fill in first-seen order. That order is what the caller writes
                        // and what the stored indexes refer to; nulls are skipped by AddOnce.
                        AddOnce(repSpecs, controlled.RepSpec);

                        if (controlled.Xlink != null)
                            AddOnce(repSpecs, controlled.Xlink.RepSpec);

                        AddOnce(seids, controlled.RevInfo.Owner);
                    }

                    foreach (Node child in node.GetChildrenCopy())
                        pending.Push(child);
                }
            }

            static void SerializeControlled(
                PlasticBinaryWriter writer,
                Controlled controlled,
                List<RepositorySpec> repSpecs,
                List<SEID> seids)
            {
                // This is -1 when the spec is not in repSpecs, and GetAt turns -1 back into null.
                writer.WriteInt32(repSpecs.IndexOf(controlled.RepSpec));
                SerializeRevInfo(writer, controlled, seids);
                writer.WriteInt32(controlled.FsProtection);

                FileLocalInfo localInfo = controlled.LocalInfo;
                WriteFlag(writer, localInfo != null);
                if (localInfo != null)
                {
                    // Local info is written as UTC modification ticks, then size, then the
                    // optional hash, the order DeserializeControlled reads them in.
                    writer.WriteInt64(localInfo.ModificationTimeUtc.Ticks);
                    writer.WriteInt64(localInfo.Size);
                    WriteNullableString(writer, localInfo.Hash);
                }

                ClientXlink xlink = controlled.Xlink;
                WriteFlag(writer, xlink != null);
                if (xlink != null)
                    SerializeXlink(writer, xlink, repSpecs);
            }

            static void SerializeXlink(
                PlasticBinaryWriter writer, ClientXlink xlink, List<RepositorySpec> repSpecs)
            {
                // Both GUIDs travel as text and are parsed back with new Guid(string).
                writer.WriteString(xlink.GUID.ToString());
                WriteNullableString(writer, xlink.Name);
                writer.WriteString(xlink.ChangesetGuid.ToString());
                writer.WriteInt64(xlink.ChangesetId);
                writer.WriteInt32(repSpecs.IndexOf(xlink.RepSpec));
                WriteFlag(writer, xlink.RelativeRepository);
                WriteFlag(writer, xlink.RelativeServer);
                WriteFlag(writer, xlink.Writable);
                WriteFlag(writer, xlink.IsUnresolved);

                List<ExpansionRule> rules = xlink.ExpansionRules;
                // A null rule list is written with count 0, so it reads back as an empty list
                // rather than null.
                writer.WriteInt32(rules == null ? 0 : rules.Count);

                if (rules == null)
                    return;

                foreach (ExpansionRule rule in rules)
                {
                    WriteNullableString(writer, rule.SrcBranch);
                    WriteNullableString(writer, rule.DstBranch);
                }
            }

            /// <summary>
            /// Contains compares with Equals, so equal specs or seids share one position. The
            /// lookup is linear, which makes collection quadratic in the number of distinct values.
            /// </summary>
            static void AddOnce<T>(List<T> list, T value) where T : class
            {
                if (value != null && !list.Contains(value))
                    list.Add(value);
            }

            static void WriteNullableString(PlasticBinaryWriter writer, string value)
            {
                WriteFlag(writer, value != null);
                if (value != null)
                    writer.WriteString(value);
            }

            /// <summary>
            /// Each flag takes a full byte. The reader treats any non-zero byte as true.
            /// </summary>
            static void WriteFlag(PlasticBinaryWriter writer, bool value)
            {
                writer.WriteByte((byte)(value ? 1 : 0));
            }
        }

        /// <summary>
        /// Reads back what SerializeNode wrote, keeping every node id, since local content is
        /// stored by node id. maxNodeId ends up with the largest id read.
        /// </summary>
        internal static class DeserializeNode
        {
            /// <summary>
            /// Mirrors Serialize field for field. The node is built with the stored id rather than
            /// a fresh one, and maxNodeId is only ever raised. For example, reading ids 0, 7 and 3
            /// with maxNodeId starting at 5 leaves it at 7.
            /// </summary>
            internal static Node Deserialize(
                PlasticBinaryReader reader,
                List<RepositorySpec> repSpecs,
                List<SEID> seids,
                ref uint maxNodeId)
            {
                Node node = new Node(reader.ReadUInt32());

                if (node.mNodeId > maxNodeId)
                    maxNodeId = node.mNodeId;

                node.mName = reader.ReadString();
                // These values are written straight into the node's fields rather than through its
                // update methods.
                node.mFileInfo.FileAttributes = reader.ReadUInt32();
                node.mFileInfo.FileSize = (ulong)reader.ReadInt64();
                node.mFileInfo.CreationTime = reader.ReadInt64();
                node.mFileInfo.LastWriteTime = reader.ReadInt64();

                if (ReadFlag(reader))
                    node.mControlled = DeserializeControlled(reader, repSpecs, seids);

                uint childrenCount = reader.ReadUInt32();

                for (uint i = 0; i < childrenCount; i++)
                {
                    Node child = Deserialize(reader, repSpecs, seids, ref maxNodeId);
                    // Children are attached in the order they were written, each under the name
                    // just read for it.
                    node.AddChild(child, child.mName);
                }

                return node;
            }

            static Controlled DeserializeControlled(
                PlasticBinaryReader reader, List<RepositorySpec> repSpecs, List<SEID> seids)
            {
                RepositorySpec repSpec = GetAt(repSpecs, reader.ReadInt32());
                RevisionInfo revInfo = DeserializeRevInfo(reader, seids);
                int fsProtection = reader.ReadInt32();

                FileLocalInfo localInfo = null;
                if (ReadFlag(reader))
                {
                    // C# evaluates arguments left to right, so the three reads happen in the
                    // written order: ticks, then size, then the nullable hash.
                    localInfo = new FileLocalInfo(
                        new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                        reader.ReadInt64(),
                        ReadNullableString(reader));
                }

                ClientXlink xlink = ReadFlag(reader) ?
                    DeserializeXlink(reader, repSpecs) : null;

                return new Controlled(repSpec, revInfo, xlink, fsProtection, localInfo);
            }

            internal static RevisionInfo DeserializeRevInfo(PlasticBinaryReader reader, List<SEID> seids)
            {
                RevisionInfo result = new RevisionInfo();

                result.Id = reader.ReadInt64();
                result.ItemId = reader.ReadInt64();
                result.ParentId = reader.ReadInt64();
                result.BranchId = reader.ReadInt64();
                result.Changeset = reader.ReadInt64();

                // The constructor arguments are read left to right: Id first, then
                // DeprecatedModuleId, matching SerializeRevInfo.
                if (ReadFlag(reader))
                    result.RepId = new RepId(reader.ReadUInt32(), reader.ReadUInt32());

                result.Size = reader.ReadInt64();
                result.Hash = ReadNullableString(reader);
                result.Type = (EnumRevisionType)reader.ReadByte();
                result.Owner = GetAt(seids, reader.ReadInt32());
                result.UtcTimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                result.CheckedOut = ReadFlag(reader);

                return result;
            }

            static ClientXlink DeserializeXlink(
                PlasticBinaryReader reader, List<RepositorySpec> repSpecs)
            {
                ClientXlink result = new ClientXlink();

                result.GUID = new Guid(reader.ReadString());
                result.Name = ReadNullableString(reader);
                result.ChangesetGuid = new Guid(reader.ReadString());
                result.ChangesetId = reader.ReadInt64();
                result.RepSpec = GetAt(repSpecs, reader.ReadInt32());
                result.RelativeRepository = ReadFlag(reader);
                result.RelativeServer = ReadFlag(reader);
                result.Writable = ReadFlag(reader);
                result.IsUnresolved = ReadFlag(reader);

                int rulesCount = reader.ReadInt32();
                result.ExpansionRules = new List<ExpansionRule>(rulesCount);

                for (int i = 0; i < rulesCount; i++)
                {
                    // Object initializers run in textual order, so SrcBranch is read before
                    // DstBranch, matching SerializeXlink.
                    result.ExpansionRules.Add(new ExpansionRule
                    {
                        SrcBranch = ReadNullableString(reader),
                        DstBranch = ReadNullableString(reader)
                    });
                }

                return result;
            }

            /// <summary>
            /// A negative position means none. An index past the end makes the List indexer throw
            /// ArgumentOutOfRangeException, so the lists must match the ones used when writing.
            /// </summary>
            static T GetAt<T>(List<T> list, int index) where T : class
            {
                return index < 0 ? null : list[index];
            }

            static string ReadNullableString(PlasticBinaryReader reader)
            {
                return ReadFlag(reader) ? reader.ReadString() : null;
            }

            static bool ReadFlag(PlasticBinaryReader reader)
            {
                return reader.ReadByte() != 0;
            }
        }
    }
}
