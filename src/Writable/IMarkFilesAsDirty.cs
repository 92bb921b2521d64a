using System.Collections.Generic;

namespace PlasticFs.Writable
{
    /// <summary>
    /// Tells the volume which of its paths changed behind its back.
    /// </summary>
    internal interface IMarkFilesAsDirty
    {
        /// <summary>
        /// Paths as DiffTree gives them, rooted at the volume.
        /// </summary>
        void UpdatePathsAfterSelectorChanged(
            List<string> changedPaths,
            List<string> removedPaths,
            List<string> addedPaths);

        /// <summary>
        /// The workspace tree and changes files in the config folder changed.
        /// </summary>
        void UpdateWkTrees();
    }
}
