// Stand-in for the client library's workspace tree file (".plastic/plastic.wktree"): the
// controlled items of a workspace with their revisions, in two layouts. The legacy one is a
// stream of values, depth-first. The current one is a 49-byte header (layout version, changeset,
// and where the tree and each index end or start), the items as fixed 70-byte records
// breadth-first (a directory's children right after one another, in the order directories come),
// then the indexes of names, repositories, owners and xlink strings the records point into.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer.DataStore
{
    public enum NodeType
    {
        Normal,
        Xlink,
        WritableXlink,
    }

    // Legacy records carry the item kind in the stored name: xlinks end in "\0x" or "\0w".
    public static class StorableNodeTranslator
    {
        public static string GetStorableName(string name, NodeType nodeType)
        {
            switch (nodeType)
            {
                case NodeType.Xlink: return name + "\0x";
                case NodeType.WritableXlink: return name + "\0w";
            }
            return name;
        }

        public static string GetName(string storableName, out NodeType nodeType)
        {
            nodeType = NodeType.Normal;
            int index = storableName.IndexOf('\0');
            if (index < 0)
                return storableName;

            nodeType = storableName[index + 1] == 'w' ? NodeType.WritableXlink : NodeType.Xlink;
            return storableName.Substring(0, index);
        }
    }
}

namespace Codice.CM.WorkspaceServer.DataStore.WkTree
{
    public enum WorkspaceTreeNodeType : byte
    {
        Normal,
        Directory,
        Xlink,
        WritableXlink,
    }

    // 16 bytes, reached through the address of its first byte.
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct HashBytes
    {
        public byte FixedElementField;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RawWorkspaceTreeNode
    {
        public byte Type;
        public int NameIndex;
        public int FsProtection;
        public int RepositoryIndex;
        public int RevisionId;
        public int RevisionParentId;
        public int RevisionItemId;
        public byte RevisionType;
        public long RevisionSize;
        public long RevisionDateTimeUtcTicks;
        public int RevisionChangesetId;
        public int RevisionBranchId;
        public int RevisionSeidDataIndex;
        public HashBytes RevisionHash;
    }

    public static class LegacyWorkspaceTreeOptions
    {
        public class Options { }

        public static readonly Options DEFAULT_OPTIONS = new Options();
    }

    public static class WriteLegacyWorkspaceTree
    {
        public static void WriteFileLocalInfo(
            PlasticBinaryWriter writer, FileLocalInfo localInfo, LegacyWorkspaceTreeOptions.Options options)
        {
            writer.Write(localInfo != null);
            if (localInfo == null)
                return;
            writer.WriteInt64(localInfo.ModificationTimeUtc.Ticks);
            writer.WriteInt64(localInfo.Size);
            writer.Write(localInfo.Hash ?? string.Empty);
        }

        public static FileLocalInfo ReadFileLocalInfo(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;
            DateTime time = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            long size = reader.ReadInt64();
            string hash = reader.ReadString();
            return new FileLocalInfo(time, size, hash.Length == 0 ? null : hash);
        }

        public static void WriteXlink(
            PlasticBinaryWriter writer, List<RepositorySpec> repSpecs, ClientXlink xlink,
            LegacyWorkspaceTreeOptions.Options options)
        {
            writer.Write(xlink.GUID.ToByteArray());
            writer.Write(xlink.Name ?? string.Empty);
            writer.Write(xlink.ChangesetGuid.ToByteArray());
            writer.WriteInt64(xlink.ChangesetId);
            writer.WriteInt16((short)repSpecs.IndexOf(xlink.RepSpec));
            writer.Write(xlink.IsUnresolved);
            writer.Write(xlink.RelativeRepository);
            writer.Write(xlink.RelativeServer);

            List<ExpansionRule> rules = xlink.ExpansionRules ?? new List<ExpansionRule>();
            writer.WriteInt32(rules.Count);
            foreach (ExpansionRule rule in rules)
            {
                writer.Write(rule.SrcBranch ?? string.Empty);
                writer.Write(rule.DstBranch ?? string.Empty);
            }
        }

        public static ClientXlink ReadXlink(
            PlasticBinaryReader reader, List<RepositorySpec> repSpecs, bool bWritable)
        {
            ClientXlink result = new ClientXlink();
            result.Writable = bWritable;
            result.GUID = new Guid(reader.ReadBytes(16));
            result.Name = reader.ReadString();
            result.ChangesetGuid = new Guid(reader.ReadBytes(16));
            result.ChangesetId = reader.ReadInt64();
            short repSpecIndex = reader.ReadInt16();
            result.RepSpec = repSpecIndex < 0 ? null : repSpecs[repSpecIndex];
            result.IsUnresolved = reader.ReadBoolean();
            result.RelativeRepository = reader.ReadBoolean();
            result.RelativeServer = reader.ReadBoolean();

            int rulesCount = reader.ReadInt32();
            for (int i = 0; i < rulesCount; i++)
                result.ExpansionRules.Add(new ExpansionRule { SrcBranch = reader.ReadString(), DstBranch = reader.ReadString() });
            return result;
        }
    }

    public static unsafe class WriteWorkspaceTree
    {
        public const int HEADER_SIZE = 49;
        public const int NODE_SIZE = 70;
        public const int LOCAL_INFO_SIZE = 36;

        public static bool NeedFlushDataToFile(int dataOffset, int bufferLength, int neededBytes)
        {
            return dataOffset + neededBytes > bufferLength;
        }

        // Hashes are base64 MD5 digests: 16 bytes. Anything else is kept as zeros.
        public static void ConvertHashToByteArray(string hash, byte* dest)
        {
            byte[] bytes = null;
            try
            {
                if (hash != null)
                    bytes = Convert.FromBase64String(hash);
            }
            catch (FormatException)
            {
            }

            for (int i = 0; i < 16; i++)
                dest[i] = bytes != null && bytes.Length == 16 ? bytes[i] : (byte)0;
        }

        public static string ConvertByteArrayToHash(byte* source)
        {
            byte[] bytes = new byte[16];
            bool bAllZero = true;
            for (int i = 0; i < 16; i++)
            {
                bytes[i] = source[i];
                bAllZero &= bytes[i] == 0;
            }
            return bAllZero ? null : Convert.ToBase64String(bytes);
        }

        // Present flag, modification ticks, size, hash: LOCAL_INFO_SIZE bytes.
        public static void WriteFileLocalInfo(FileLocalInfo localInfo, byte* dataPtr, ref int dataOffset)
        {
            *(int*)(dataPtr + dataOffset) = localInfo != null ? 1 : 0;
            *(long*)(dataPtr + dataOffset + 4) = localInfo != null ? localInfo.ModificationTimeUtc.Ticks : 0;
            *(long*)(dataPtr + dataOffset + 12) = localInfo != null ? localInfo.Size : 0;
            ConvertHashToByteArray(localInfo != null ? localInfo.Hash : null, dataPtr + dataOffset + 20);
            dataOffset += LOCAL_INFO_SIZE;
        }

        public static FileLocalInfo ReadFileLocalInfo(byte* dataPtr, ref int dataOffset)
        {
            int present = *(int*)(dataPtr + dataOffset);
            FileLocalInfo result = present == 0 ? null : new FileLocalInfo(
                new DateTime(*(long*)(dataPtr + dataOffset + 4), DateTimeKind.Utc),
                *(long*)(dataPtr + dataOffset + 12),
                ConvertByteArrayToHash(dataPtr + dataOffset + 20));
            dataOffset += LOCAL_INFO_SIZE;
            return result;
        }

        // Guid, changeset guid and id, flags, then indexes into the xlink strings: name, target
        // repository and server, and the expansion rules' branches.
        public static void WriteXlink(
            ClientXlink xlink, byte* dataPtr, byte[] dataBuffer, ref int dataOffset,
            ShortStringIndex xlinkRootIndex, FileStream file)
        {
            List<ExpansionRule> rules = xlink.ExpansionRules ?? new List<ExpansionRule>();
            int size = 16 + 16 + 8 + 1 + 4 * 4 + rules.Count * 8;

            if (NeedFlushDataToFile(dataOffset, dataBuffer.Length, size))
            {
                file.Write(dataBuffer, 0, dataOffset);
                dataOffset = 0;
            }

            byte* ptr = dataPtr + dataOffset;
            Marshal.Copy(xlink.GUID.ToByteArray(), 0, (IntPtr)ptr, 16);
            Marshal.Copy(xlink.ChangesetGuid.ToByteArray(), 0, (IntPtr)(ptr + 16), 16);
            *(long*)(ptr + 32) = xlink.ChangesetId;
            ptr[40] = (byte)((xlink.IsUnresolved ? 1 : 0) |
                (xlink.RelativeRepository ? 2 : 0) | (xlink.RelativeServer ? 4 : 0));
            int* indexes = (int*)(ptr + 41);
            indexes[0] = xlinkRootIndex.GetIndex(xlink.Name);
            indexes[1] = xlinkRootIndex.GetIndex(xlink.RepSpec != null ? xlink.RepSpec.Name : null);
            indexes[2] = xlinkRootIndex.GetIndex(xlink.RepSpec != null ? xlink.RepSpec.Server : null);
            indexes[3] = rules.Count;
            for (int i = 0; i < rules.Count; i++)
            {
                indexes[4 + 2 * i] = xlinkRootIndex.GetIndex(rules[i].SrcBranch);
                indexes[5 + 2 * i] = xlinkRootIndex.GetIndex(rules[i].DstBranch);
            }

            dataOffset += size;
        }

        public static ClientXlink ReadXlink(byte* dataPtr, ref int dataOffset, List<string> xlinkStrings, bool bWritable)
        {
            byte* ptr = dataPtr + dataOffset;
            byte[] guid = new byte[16];

            ClientXlink result = new ClientXlink();
            result.Writable = bWritable;
            Marshal.Copy((IntPtr)ptr, guid, 0, 16);
            result.GUID = new Guid(guid);
            Marshal.Copy((IntPtr)(ptr + 16), guid, 0, 16);
            result.ChangesetGuid = new Guid(guid);
            result.ChangesetId = *(long*)(ptr + 32);
            result.IsUnresolved = (ptr[40] & 1) != 0;
            result.RelativeRepository = (ptr[40] & 2) != 0;
            result.RelativeServer = (ptr[40] & 4) != 0;

            int* indexes = (int*)(ptr + 41);
            result.Name = At(xlinkStrings, indexes[0]);
            result.RepSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                At(xlinkStrings, indexes[1]), At(xlinkStrings, indexes[2]));
            for (int i = 0; i < indexes[3]; i++)
            {
                result.ExpansionRules.Add(new ExpansionRule
                {
                    SrcBranch = At(xlinkStrings, indexes[4 + 2 * i]),
                    DstBranch = At(xlinkStrings, indexes[5 + 2 * i])
                });
            }

            dataOffset += 16 + 16 + 8 + 1 + 4 * 4 + indexes[3] * 8;
            return result;
        }

        // Sends what is left in the buffer, appends the indexes and fills the header in.
        public static void WriteNonTreeContent(
            byte[] dataBuffer, int dataOffset, long changesetId,
            RepositoryIndex repositoryIndex, NameIndex nameIndex,
            ShortStringIndex seidDataIndex, ShortStringIndex xlinkRootIndex, FileStream file)
        {
            file.Write(dataBuffer, 0, dataOffset);
            long treeEnd = file.Position;

            BinaryWriter writer = new BinaryWriter(file);
            long namesOffset = file.Position;
            WriteStrings(writer, nameIndex.Values);
            long reposOffset = file.Position;
            writer.Write(repositoryIndex.Values.Count);
            foreach (KeyValuePair<RepositorySpec, RepId> repository in repositoryIndex.Values)
            {
                writer.Write(repository.Key.Name ?? string.Empty);
                writer.Write(repository.Key.Server ?? string.Empty);
                writer.Write(repository.Value != null ? repository.Value.Id : uint.MaxValue);
                writer.Write(repository.Value != null ? repository.Value.DeprecatedModuleId : 0u);
            }
            long seidsOffset = file.Position;
            WriteStrings(writer, seidDataIndex.Values);
            long xlinkRootsOffset = file.Position;
            WriteStrings(writer, xlinkRootIndex.Values);
            writer.Flush();

            file.Position = 0;
            writer.Write((byte)1);
            writer.Write(changesetId);
            writer.Write(treeEnd);
            writer.Write(namesOffset);
            writer.Write(reposOffset);
            writer.Write(seidsOffset);
            writer.Write(xlinkRootsOffset);
            writer.Flush();
            file.Position = file.Length;
        }

        static void WriteStrings(BinaryWriter writer, List<string> values)
        {
            writer.Write(values.Count);
            foreach (string value in values)
                writer.Write(value);
        }

        internal static string At(List<string> values, int index)
        {
            return index < 0 ? null : values[index];
        }

        public class NameIndex : ShortStringIndex
        {
            public NameIndex(int capacity) : base(capacity) { }
        }

        // Each distinct string once, in the order first seen; null is -1.
        public class ShortStringIndex
        {
            public ShortStringIndex(int capacity)
            {
                mIndexes = new Dictionary<string, int>(capacity, StringComparer.Ordinal);
                Values = new List<string>(capacity);
            }

            public int GetIndex(string value)
            {
                if (value == null)
                    return -1;

                int result;
                if (mIndexes.TryGetValue(value, out result))
                    return result;

                result = Values.Count;
                mIndexes.Add(value, result);
                Values.Add(value);
                return result;
            }

            public readonly List<string> Values;
            readonly Dictionary<string, int> mIndexes;
        }

        public class RepositoryIndex
        {
            public RepositoryIndex(int capacity)
            {
                Values = new List<KeyValuePair<RepositorySpec, RepId>>(capacity);
            }

            public int GetRepositoryIndex(RepositorySpec repSpec, RepId repId)
            {
                for (int i = 0; i < Values.Count; i++)
                {
                    if (Values[i].Key.Equals(repSpec))
                        return i;
                }
                Values.Add(new KeyValuePair<RepositorySpec, RepId>(repSpec, repId));
                return Values.Count - 1;
            }

            public readonly List<KeyValuePair<RepositorySpec, RepId>> Values;
        }
    }

    // Reads the current layout back: the header, the indexes, then the records from HEADER_SIZE.
    public class ReadWorkspaceTree
    {
        public readonly long ChangesetId;
        public readonly long TreeEnd;
        public readonly List<string> Names;
        public readonly List<KeyValuePair<RepositorySpec, RepId>> Repositories = new List<KeyValuePair<RepositorySpec, RepId>>();
        public readonly List<string> Seids;
        public readonly List<string> XlinkStrings;

        public ReadWorkspaceTree(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            stream.Position = 1;
            ChangesetId = reader.ReadInt64();
            TreeEnd = reader.ReadInt64();
            long namesOffset = reader.ReadInt64();
            reader.ReadInt64();
            reader.ReadInt64();
            reader.ReadInt64();

            stream.Position = namesOffset;
            Names = ReadStrings(reader);
            int repositoriesCount = reader.ReadInt32();
            for (int i = 0; i < repositoriesCount; i++)
            {
                RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer(reader.ReadString(), reader.ReadString());
                Repositories.Add(new KeyValuePair<RepositorySpec, RepId>(repSpec, new RepId(reader.ReadUInt32(), reader.ReadUInt32())));
            }
            Seids = ReadStrings(reader);
            XlinkStrings = ReadStrings(reader);
        }

        static List<string> ReadStrings(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            List<string> result = new List<string>(count);
            for (int i = 0; i < count; i++)
                result.Add(reader.ReadString());
            return result;
        }
    }
}
