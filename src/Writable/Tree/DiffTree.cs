/*
 * Computes which paths differ between two snapshots of a file tree and sorts them into changed,
 * removed and added lists. SimpleDiff walks both trees together from their roots, using a stack of
 * node pairs that share the same relative path. Children are matched by name at each level. Only
 * directories present in both trees are descended further. A whole subtree that exists on one side
 * only is flattened by ExplodeChildren. Every path is built by BuildPath, starting from an empty
 * root path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace PlasticFs.Writable.Tree
{
    public static class DiffTree
    {
        /// <summary>
        /// The walk is iterative, so deep trees cannot overflow the call stack. Both roots are read
        /// through GetChildrenCopy, so each must be non-null. Unmatched trees are compared by their
        /// children, not by the roots themselves.
        /// </summary>
        public static Result SimpleDiff(Node oldTree, Node newTree)
        {
            List<string> changedPaths = new List<string>();
            List<string> removedPaths = new List<string>();
            List<string> addedPaths = new List<string>();

            EquivalentNodes rootNodes = new EquivalentNodes(string.Empty, oldTree, newTree);

            Stack<EquivalentNodes> pendingNodes = new Stack<EquivalentNodes>();
            pendingNodes.Push(rootNodes);

            while (pendingNodes.Count > 0)
            {
                EquivalentNodes nodePair = pendingNodes.Pop();

                Dictionary<string, Node> oldChildrenTable = GetChildrenIndexedByName(nodePair.OldNode);
                Dictionary<string, Node> newChildrenTable = GetChildrenIndexedByName(nodePair.NewNode);

                foreach (Node oldChild in oldChildrenTable.Values)
                {
                    if (!newChildrenTable.TryGetValue(oldChild.Name, out Node newChild))
                    {
                        // For a removed directory, descendants come first and the directory itself
                        // comes last. For example, a subtree with d holding f and s, where s holds
                        // g, is exploded as /d/f, /d/s, /d/s/g. Reversed, that becomes /d/s/g,
                        // /d/s, /d/f, and then /d is appended.
                        string childPath = BuildPath(nodePair.Path, oldChild.Name);
                        List<string> explodedChildren = ExplodeChildren(oldChild, childPath);
                        explodedChildren.Reverse();
                        removedPaths.AddRange(explodedChildren);
                        removedPaths.Add(childPath);
                        continue;
                    }

                    bool oldIsDir = oldChild.IsDirectory();

                    if (oldIsDir != newChild.IsDirectory())
                    {
                        // When a file becomes a directory or the reverse, only this path is
                        // reported as both removed and added. Its descendants are not listed.
                        string childPath = BuildPath(nodePair.Path, oldChild.Name);
                        removedPaths.Add(childPath);
                        addedPaths.Add(childPath);
                        continue;
                    }

                    if (oldIsDir)
                    {
                        // Directories on both sides produce no entry of their own; only their
                        // contents are compared later.
                        pendingNodes.Push(new EquivalentNodes(
                            BuildPath(nodePair.Path, oldChild.Name), oldChild, newChild));
                        continue;
                    }

                    bool oldIsControlled = oldChild.IsControlled();

                    // A switch between controlled and uncontrolled counts as a change, without
                    // comparing hashes.
                    if (oldIsControlled != newChild.IsControlled())
                    {
                        string childPath = BuildPath(nodePair.Path, oldChild.Name);
                        changedPaths.Add(childPath);
                        continue;
                    }

                    // Two controlled files differ only by revision hash. Two uncontrolled files
                    // with the same name are never reported.
                    if (oldIsControlled && oldChild.ControlledInfo.RevInfo.Hash != newChild.ControlledInfo.RevInfo.Hash)
                    {
                        string childPath = BuildPath(nodePair.Path, oldChild.Name);
                        changedPaths.Add(childPath);
                        continue;
                    }
                }

                foreach (Node newChild in newChildrenTable.Values)
                {
                    if (!oldChildrenTable.ContainsKey(newChild.Name))
                    {
                        // Unlike removals, an added path comes before its descendants, in
                        // ExplodeChildren's order.
                        string childPath = BuildPath(nodePair.Path, newChild.Name);
                        addedPaths.Add(childPath);
                        addedPaths.AddRange(ExplodeChildren(newChild, childPath));
                    }
                }
            }

            return new Result(changedPaths, removedPaths, addedPaths);
        }

        /// <summary>
        /// Returns every descendant path of the node, but not the node's own path. Parents always
        /// appear before their children. Nodes with null or empty child lists simply contribute
        /// nothing.
        /// </summary>
        private static List<string> ExplodeChildren(Node node, string nodePath)
        {
            List<string> artificial = new List<string>();

            Stack<NodeWithPath> toExploreChildren = new Stack<NodeWithPath>();
            toExploreChildren.Push(new NodeWithPath(node, nodePath));

            while (toExploreChildren.Count > 0)
            {
                NodeWithPath nodeWithPath = toExploreChildren.Pop();

                List<Node> children = nodeWithPath.Node.GetChildrenCopy();
                if (children == null || children.Count == 0)
                    continue;

                foreach (Node child in children)
                {
                    string childPath = BuildPath(nodeWithPath.Path, child.Name);
                    artificial.Add(childPath);
                    toExploreChildren.Push(new NodeWithPath(child, childPath));
                }
            }

            return artificial;
        }

        private static Dictionary<string, Node> GetChildrenIndexedByName(Node node)
        {
            // Dictionary.Add throws if two children share a name, so names must be unique among
            // siblings.
            Dictionary<string, Node> result = new Dictionary<string, Node>();

            List<Node> children = node.GetChildrenCopy();
            if (children == null || children.Count == 0)
                return result;

            foreach (Node child in children)
            {
                result.Add(child.Name, child);
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string BuildPath(string parentPath, string childName)
        {
            // The root path is empty, so every result starts with the separator. For example,
            // child "a" of the root becomes "/a" on Unix.
            return parentPath + Path.DirectorySeparatorChar + childName;
        }

        public class Result
        {
            public readonly List<string> ChangedPaths;
            public readonly List<string> RemovedPaths;
            public readonly List<string> AddedPaths;

            /// <summary>
            /// Keeps the caller's lists as given rather than copying them.
            /// </summary>
            public Result(List<string> changed, List<string> removed, List<string> added)
            {
                ChangedPaths = changed;
                RemovedPaths = removed;
                AddedPaths = added;
            }
        }

        /// <summary>
        /// Pairs the old and new node found at the same path, so their children can be compared
        /// together.
        /// </summary>
        struct EquivalentNodes
        {
            internal string Path;
            internal Node OldNode;
            internal Node NewNode;

            internal EquivalentNodes(string path, Node oldNode, Node newNode)
            {
                Path = path;
                OldNode = oldNode;
                NewNode = newNode;
            }
        }

        struct NodeWithPath
        {
            internal Node Node;
            internal string Path;

            internal NodeWithPath(Node node, string path)
            {
                Node = node;
                Path = path;
            }
        }
    }
}
