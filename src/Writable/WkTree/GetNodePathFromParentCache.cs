using System.Collections.Generic;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.WkTree
{
    internal static class GetNodePathFromParentCache
    {
        /// <summary>
        /// Climbs the cache from the node to the root and gives its cm path, such as "/a/b.txt";
        /// the root itself gives "/".
        /// </summary>
        internal static string GetNodePath(Node node, Dictionary<Node, Node> parentsCache)
        {
            string result = string.Empty;

            for (Node current = node;
                 parentsCache.TryGetValue(current, out Node parent);
                 current = parent)
            {
                result = "/" + current.Name + result;
            }

            return result.Length == 0 ? "/" : result;
        }
    }
}
