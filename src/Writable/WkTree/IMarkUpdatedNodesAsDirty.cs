using System.Collections.Generic;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.WkTree
{
    /// <summary>
    /// Told which nodes a workspace tree update touched, after the update, so the volume can drop
    /// what it holds of them.
    /// </summary>
    internal interface IMarkUpdatedNodesAsDirty
    {
        /// <summary>
        /// parentsCache maps each node reached by the update to its parent; the root has none.
        /// </summary>
        void Update(
            List<Node> nodesToUpdate,
            List<Node> nodesToCleanup,
            Dictionary<Node, Node> parentsCache);
    }
}
