// Stand-in for the client library's look at xlink nodes of a changeset tree.
using Codice.CM.Common;

namespace Codice.Client.Commands.Xlinks
{
    public static class XlinkTreeNode
    {
        public static bool IsXlinkNode(TreeNode node)
        {
            return node.Xlink != null;
        }

        public static Xlink GetXlink(TreeNode node)
        {
            return node.Xlink;
        }
    }
}
