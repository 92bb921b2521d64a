/*
 * Builds a node's slash-separated path relative to its closest xlinked ancestor, or through all
 * ancestors when there is none.
 */
using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;

namespace PlasticFs.Writable
{
    internal static class GetMountRelativeCmPath
    {
        internal static string FromChgNode(TreeChangedNode chgNode)
        {
            // An xlinked node is itself a mount root and gives "/". Node b under a under xlinked x
            // gives "/a/b".
            if (chgNode.Xlinked)
                return "/";

            string result = chgNode.Name;
            for (TreeChangedNode parent = chgNode.Parent; parent != null; parent = parent.Parent)
            {
                if (parent.Xlinked)
                    return "/" + result;

                result = parent.Name + "/" + result;
            }

            return result;
        }
    }
}
