/*
 * Reports nodes as one batch of change notifications, resolving each node's path through
 * parentsCache. Nodes in nodesToUpdate become Changed entries and nodes in nodesToCleanup become
 * Created entries. Updates come first in the batch, then cleanups, and nothing is sent when both
 * lists are empty.
 */
using System.Collections.Generic;
using System.IO;
using System;

using Fsp.Interop;

using PlasticFs.Writable.Tree;
using PlasticFs.Writable.WkTree;

namespace PlasticFs.Writable.WinFsp
{
    internal class MarkUpdatedNodesAsDirty : IMarkUpdatedNodesAsDirty
    {
        void IMarkUpdatedNodesAsDirty.Update(
            List<Node> nodesToUpdate,
            List<Node> nodesToCleanup,
            Dictionary<Node, Node> parentsCache)
        {
            // Sized to the combined count because each node yields exactly one entry.
            List<NotifyData> notifyDataList = new List<NotifyData>(
                nodesToUpdate.Count + nodesToCleanup.Count);

            foreach (Node node in nodesToUpdate)
            {
                string relativePath = GetFixedRelativePath(
                    GetNodePathFromParentCache.GetNodePath(
                        node, parentsCache));

                notifyDataList.Add(new NotifyData(
                    relativePath, NotifyType.Changed));
            }

            foreach (Node node in nodesToCleanup)
            {
                string relativePath = GetFixedRelativePath(
                    GetNodePathFromParentCache.GetNodePath(
                        node, parentsCache));

                notifyDataList.Add(new NotifyData(
                    relativePath, NotifyType.Created));
            }

            if (notifyDataList.Count > 0)
                mNotifyEventsWinFsp.Notify(notifyDataList);
        }

        /// <summary>
        /// Converts the path with WindowsPath.FromCmPath and drops one leading separator so the
        /// result is relative; NotifyEventsWinFsp prepends the separator again. For example
        /// "\src\a.cs" becomes "src\a.cs", while a path without a leading separator is returned
        /// unchanged.
        /// </summary>
        static string GetFixedRelativePath(string path)
        {
            path = WindowsPath.FromCmPath(path);

            string separator = Path.DirectorySeparatorChar.ToString();

            if (path.StartsWith(separator))
                return path.Substring(1);

            return path;
        }

        internal MarkUpdatedNodesAsDirty(NotifyEventsWinFsp notifyEventsWinFsp)
        {
            mNotifyEventsWinFsp = notifyEventsWinFsp;
        }

        readonly NotifyEventsWinFsp mNotifyEventsWinFsp;
    }
}
