/*
 * Hands the IMarkFilesAsDirty calls to MarkFilesAsDirty.UpdatePaths, with the operations given at
 * construction. A selector change passes its three lists through unchanged. A workspace tree
 * update reports only the two metadata files in the workspace config folder as changed.
 */
using System.Collections.Generic;

using Codice.Client.Common;

namespace PlasticFs.Writable
{
    /// <summary>
    /// Reports changed paths through MarkFilesAsDirty to the operations that notify the volume.
    /// </summary>
    internal class MarkWorkspaceFilesAsDirty : IMarkFilesAsDirty
    {
        internal MarkWorkspaceFilesAsDirty(
            MarkFilesAsDirty.IMarkFilesAsDirtyOperations markFilesAsDirtyOperations)
        {
            mMarkFilesAsDirtyOperations = markFilesAsDirtyOperations;
        }

        void IMarkFilesAsDirty.UpdatePathsAfterSelectorChanged(
            List<string> changedPaths,
            List<string> removedPaths,
            List<string> addedPaths)
        {
            MarkFilesAsDirty.UpdatePaths(
                changedPaths, removedPaths, addedPaths, mMarkFilesAsDirtyOperations);
        }

        void IMarkFilesAsDirty.UpdateWkTrees()
        {
            // The slashes on both sides give volume-rooted paths, the same form DiffTree gives for
            // the other method, with the file name appended after the trailing slash.
            string configDir = "/" + ClientConfig.Get().GetWkConfigDir() + "/";

            MarkFilesAsDirty.UpdatePaths(
                new List<string>() { configDir + "plastic.wktree", configDir + "plastic.changes" },
                new List<string>(),
                new List<string>(),
                mMarkFilesAsDirtyOperations);
        }

        readonly MarkFilesAsDirty.IMarkFilesAsDirtyOperations mMarkFilesAsDirtyOperations;
    }
}
