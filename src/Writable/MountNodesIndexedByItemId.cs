/*
 * Walks one mount's tree breadth-first and builds two lookups: controlled nodes by revision item
 * id, and xlink nodes by xlink GUID. The walk never descends into xlinks or private nodes, so each
 * index covers only its own mount.
 */
using System;
using System.Collections.Generic;
using Codice.Client.Commands.Xlinks;

using PlasticFs.Writable.Tree;


namespace PlasticFs.Writable
{
    internal static class MountNodesIndexedByItemId
    {
        internal static Index Build(Node mountTree)
        {
            Dictionary<long, Node> items = new Dictionary<long, Node>();
            Dictionary<Guid, Node> xlinks = new Dictionary<Guid, Node>();

            // The root is indexed unconditionally, so it must carry controlled info.
            items[mountTree.ControlledInfo.RevInfo.ItemId] = mountTree;

            if (mountTree.GetChildrenCount() == 0)
                return new Index(items, xlinks);

            Queue<Node> queue = new Queue<Node>();

            queue.Enqueue(mountTree);

            while (queue.Count > 0)
            {
                Node node = queue.Dequeue();
                List<Node> children = node.GetChildrenCopy();

                if (children == null)
                    continue;

                foreach (Node child in children)
                {
                    Node.Controlled controlled = child.ControlledInfo;

                    if (controlled == null)
                        continue;

                    ClientXlink xlink = controlled.Xlink;

                    if (xlink != null)
                    {
                        // The xlink node is not queued, because its subtree belongs to another
                        // mount that is indexed separately.
                        xlinks[xlink.GUID] = child;
                        continue;
                    }

                    // A repeated item id overwrites the earlier entry, so the node found last
                    // wins.
                    items[controlled.RevInfo.ItemId] = child;

                    if (child.GetChildrenCount() == 0)
                        continue;

                    queue.Enqueue(child);
                }
            }

            return new Index(items, xlinks);
        }

        internal struct Index
        {
            internal readonly Dictionary<Guid, Node> Xlinks;
            internal readonly Dictionary<long, Node> Items;

            internal Index(
                Dictionary<long, Node> items,
                Dictionary<Guid, Node> xlinks)
            {
                Items = items;
                Xlinks = xlinks;
            }
        }
    }
}
