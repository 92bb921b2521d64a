// Stand-in for the client library's stores of repository specs, seids and the changes tree in the
// workspace's binary files.
using System;
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer
{
    public static class RepSpecDataStore
    {
        public static void WriteRepSpecs(PlasticBinaryWriter writer, List<RepositorySpec> repSpecs)
        {
            writer.WriteInt32(repSpecs.Count);
            foreach (RepositorySpec repSpec in repSpecs)
                WriteRepSpec(writer, repSpec);
        }

        public static List<RepositorySpec> ReadRepSpecs(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            List<RepositorySpec> result = new List<RepositorySpec>(count);
            for (int i = 0; i < count; i++)
                result.Add(ReadRepSpec(reader));
            return result;
        }

        internal static void WriteRepSpec(PlasticBinaryWriter writer, RepositorySpec repSpec)
        {
            writer.WriteString(repSpec.Name ?? string.Empty);
            writer.WriteString(repSpec.Server ?? string.Empty);
        }

        internal static RepositorySpec ReadRepSpec(PlasticBinaryReader reader)
        {
            return RepositorySpec.BuildFromNameAndResolvedServer(reader.ReadString(), reader.ReadString());
        }
    }

    public static class SeidDataStore
    {
        public static void WriteSeids(PlasticBinaryWriter writer, List<SEID> seids)
        {
            writer.WriteInt32(seids.Count);
            foreach (SEID seid in seids)
            {
                writer.WriteString(seid.Data ?? string.Empty);
                writer.Write(seid.IsGroup);
            }
        }

        public static List<SEID> ReadSeids(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            List<SEID> result = new List<SEID>(count);
            for (int i = 0; i < count; i++)
                result.Add(new SEID(reader.ReadString(), reader.ReadBoolean()));
            return result;
        }
    }

    // Each node: name, status, checkout, protection, revision, xlink, the position (in the order
    // written) of the node it is moved to or from, then its children.
    public static class TreeChangedDataStore
    {
        public static void SerializeChangedTree(PlasticBinaryWriter writer, TreeChangedNode root)
        {
            Dictionary<TreeChangedNode, int> positions = new Dictionary<TreeChangedNode, int>();
            Number(root, positions);
            WriteNode(writer, root, positions);
            writer.Flush();
        }

        // Local item ids read back are reserved in the sequencer, so items added later get new ones.
        public static TreeChangedNode ReadChangedTree(
            WorkspaceInfo wkInfo, LocalItemIdSequencer sequencer, PlasticBinaryReader reader)
        {
            List<TreeChangedNode> nodes = new List<TreeChangedNode>();
            List<int> moveReferences = new List<int>();

            TreeChangedNode root = ReadNode(reader, sequencer, nodes, moveReferences);

            for (int i = 0; i < nodes.Count; i++)
            {
                if (moveReferences[i] >= 0)
                    nodes[i].MoveReference = nodes[moveReferences[i]];
            }

            return root;
        }

        static void Number(TreeChangedNode node, Dictionary<TreeChangedNode, int> positions)
        {
            positions.Add(node, positions.Count);
            foreach (TreeChangedNode child in node.Children)
                Number(child, positions);
        }

        static void WriteNode(
            PlasticBinaryWriter writer, TreeChangedNode node, Dictionary<TreeChangedNode, int> positions)
        {
            writer.WriteString(node.Name ?? string.Empty);
            writer.WriteByte((byte)node.Status);
            writer.Write(node.CheckedOut);
            writer.WriteInt32(node.ItemFSProtection);
            WriteRevInfo(writer, node.RevInfo);
            WriteXlink(writer, node.Xlink);

            int moveReference;
            if (node.MoveReference == null || !positions.TryGetValue(node.MoveReference, out moveReference))
                moveReference = -1;
            writer.WriteInt32(moveReference);

            writer.WriteInt32(node.Children.Count);
            foreach (TreeChangedNode child in node.Children)
                WriteNode(writer, child, positions);
        }

        static TreeChangedNode ReadNode(
            PlasticBinaryReader reader,
            LocalItemIdSequencer sequencer,
            List<TreeChangedNode> nodes,
            List<int> moveReferences)
        {
            string name = reader.ReadString();
            TreeNodeStatus status = (TreeNodeStatus)reader.ReadByte();

            TreeChangedNode node = new TreeChangedNode(name, null, status);
            node.CheckedOut = reader.ReadBoolean();
            node.ItemFSProtection = reader.ReadInt32();
            node.RevInfo = ReadRevInfo(reader);
            node.Xlink = ReadXlink(reader);

            if (node.RevInfo != null)
                sequencer.Reserve(node.RevInfo.ItemId);

            nodes.Add(node);
            moveReferences.Add(reader.ReadInt32());

            int childrenCount = reader.ReadInt32();
            for (int i = 0; i < childrenCount; i++)
                node.AddChild(ReadNode(reader, sequencer, nodes, moveReferences));

            return node;
        }

        static void WriteRevInfo(PlasticBinaryWriter writer, RevisionInfo revInfo)
        {
            writer.Write(revInfo != null);
            if (revInfo == null)
                return;

            writer.WriteInt64(revInfo.Id);
            writer.WriteInt64(revInfo.ItemId);
            writer.WriteInt64(revInfo.ParentId);
            writer.WriteInt64(revInfo.BranchId);
            writer.WriteInt64(revInfo.Changeset);
            writer.Write(revInfo.RepId != null);
            if (revInfo.RepId != null)
            {
                writer.WriteUInt32(revInfo.RepId.Id);
                writer.WriteUInt32(revInfo.RepId.DeprecatedModuleId);
            }
            writer.WriteInt64(revInfo.Size);
            WriteOptionalString(writer, revInfo.Hash);
            writer.WriteInt32((int)revInfo.Type);
            writer.Write(revInfo.Owner != null);
            if (revInfo.Owner != null)
            {
                writer.WriteString(revInfo.Owner.Data ?? string.Empty);
                writer.Write(revInfo.Owner.IsGroup);
            }
            writer.WriteInt64(revInfo.UtcTimeStamp.Ticks);
            writer.Write(revInfo.CheckedOut);
        }

        static RevisionInfo ReadRevInfo(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            RevisionInfo result = new RevisionInfo();
            result.Id = reader.ReadInt64();
            result.ItemId = reader.ReadInt64();
            result.ParentId = reader.ReadInt64();
            result.BranchId = reader.ReadInt64();
            result.Changeset = reader.ReadInt64();
            if (reader.ReadBoolean())
                result.RepId = new RepId(reader.ReadUInt32(), reader.ReadUInt32());
            result.Size = reader.ReadInt64();
            result.Hash = ReadOptionalString(reader);
            result.Type = (EnumRevisionType)reader.ReadInt32();
            if (reader.ReadBoolean())
                result.Owner = new SEID(reader.ReadString(), reader.ReadBoolean());
            result.UtcTimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            result.CheckedOut = reader.ReadBoolean();
            return result;
        }

        static void WriteXlink(PlasticBinaryWriter writer, ClientXlink xlink)
        {
            writer.Write(xlink != null);
            if (xlink == null)
                return;

            writer.Write(xlink.GUID.ToByteArray());
            WriteOptionalString(writer, xlink.Name);
            writer.Write(xlink.ChangesetGuid.ToByteArray());
            writer.WriteInt64(xlink.ChangesetId);
            writer.Write(xlink.Writable);
            writer.Write(xlink.IsUnresolved);
            writer.Write(xlink.RelativeRepository);
            writer.Write(xlink.RelativeServer);
            writer.Write(xlink.RepSpec != null);
            if (xlink.RepSpec != null)
                RepSpecDataStore.WriteRepSpec(writer, xlink.RepSpec);

            List<ExpansionRule> rules = xlink.ExpansionRules ?? new List<ExpansionRule>();
            writer.WriteInt32(rules.Count);
            foreach (ExpansionRule rule in rules)
            {
                WriteOptionalString(writer, rule.SrcBranch);
                WriteOptionalString(writer, rule.DstBranch);
            }
        }

        static ClientXlink ReadXlink(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            ClientXlink result = new ClientXlink();
            result.GUID = new Guid(reader.ReadBytes(16));
            result.Name = ReadOptionalString(reader);
            result.ChangesetGuid = new Guid(reader.ReadBytes(16));
            result.ChangesetId = reader.ReadInt64();
            result.Writable = reader.ReadBoolean();
            result.IsUnresolved = reader.ReadBoolean();
            result.RelativeRepository = reader.ReadBoolean();
            result.RelativeServer = reader.ReadBoolean();
            if (reader.ReadBoolean())
                result.RepSpec = RepSpecDataStore.ReadRepSpec(reader);

            int rulesCount = reader.ReadInt32();
            for (int i = 0; i < rulesCount; i++)
            {
                result.ExpansionRules.Add(new ExpansionRule
                {
                    SrcBranch = ReadOptionalString(reader),
                    DstBranch = ReadOptionalString(reader)
                });
            }
            return result;
        }

        static void WriteOptionalString(PlasticBinaryWriter writer, string value)
        {
            writer.Write(value != null);
            if (value != null)
                writer.WriteString(value);
        }

        static string ReadOptionalString(PlasticBinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }
    }
}
