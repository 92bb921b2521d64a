/*
 * Rebuilds a WorkspaceContent from a binary stream. The stream holds a one-byte format version, a
 * last-modified timestamp, the node tree with its repository-spec and seid tables, an optional
 * changed-items tree and, from version 2, a last-updated path. The reads must follow exactly this
 * order because the stream carries no field markers.
 */
using System.IO;

using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.WorkspaceServer;

namespace PlasticFs.Writable.Tree
{
    internal static class DeserializeWorkspaceContent
    {
        internal static WorkspaceContent Deserialize(WorkspaceInfo wkInfo, Stream stream, out uint maxNodeId)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            // Reset first so that a rejected version still reports 0; node deserialization raises
            // the value through the ref parameter.
            maxNodeId = 0;

            byte version = reader.ReadByte();

            // Versions above 2 are unknown, so the caller gets null rather than a half-read
            // object.
            if (version > 2)
            {
                return null;
            }

            long lastModifiedTime = reader.ReadInt64();
            Node nodeTree = DeserializeNodeTree(reader, ref maxNodeId);
            TreeChangedNode changedTree = DeserializeChangedTree(wkInfo, reader);

            string lastUpdatedPath = null;

            // Version 1 streams stop after the changed tree, so lastUpdatedPath stays null for
            // them.
            if (version > 1)
            {
                lastUpdatedPath = reader.ReadString();
            }

            WorkspaceContent result = new WorkspaceContent(nodeTree, lastModifiedTime, lastUpdatedPath);

            result.InitializeChangesTree(changedTree);

            return result;
        }

        static Node DeserializeNodeTree(PlasticBinaryReader reader, ref uint maxNodeId)
        {
            // Both tables are read before the nodes because node deserialization resolves entries
            // against them.
            var repSpecs = RepSpecDataStore.ReadRepSpecs(reader);
            var seids = SeidDataStore.ReadSeids(reader);

            return Node.DeserializeNode.Deserialize(reader, repSpecs, seids, ref maxNodeId);
        }

        static TreeChangedNode DeserializeChangedTree(WorkspaceInfo wkInfo, PlasticBinaryReader reader)
        {
            // A false flag means no changed tree was written, and InitializeChangesTree then
            // receives null.
            if (!reader.ReadBoolean())
            {
                return null;
            }

            return TreeChangedDataStore.ReadChangedTree(wkInfo, new LocalItemIdSequencer(), reader);
        }
    }
}
