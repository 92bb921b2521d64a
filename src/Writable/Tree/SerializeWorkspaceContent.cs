using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.WorkspaceServer;

namespace PlasticFs.Writable.Tree
{
    /// <summary>
    /// Writes the workspace content in the order DeserializeWorkspaceContent reads it: version,
    /// changeset, repository specs, seids, node tree, changes tree (after a flag), selector.
    /// The caller holds the workspace read lock.
    /// </summary>
    internal static class SerializeWorkspaceContent
    {
        internal static void Serialize(Stream stream, WorkspaceContent workspaceContent)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);

            writer.WriteByte(VERSION);
            writer.WriteInt64(workspaceContent.GetChangesetId());

            Node tree = workspaceContent.GetTree();

            List<RepositorySpec> repSpecs = new List<RepositorySpec>();
            List<SEID> seids = new List<SEID>();
            Node.SerializeNode.CollectRepSpecsAndSeids(tree, repSpecs, seids);

            RepSpecDataStore.WriteRepSpecs(writer, repSpecs);
            SeidDataStore.WriteSeids(writer, seids);
            Node.SerializeNode.Serialize(writer, tree, repSpecs, seids);

            TreeChangedNode changesTree = workspaceContent.GetChangesTree();
            writer.WriteByte((byte)(changesTree != null ? 1 : 0));

            if (changesTree != null)
                TreeChangedDataStore.SerializeChangedTree(writer, changesTree);

            writer.WriteString(workspaceContent.GetSelector());
            writer.Flush();
        }

        const byte VERSION = 2;
    }
}
