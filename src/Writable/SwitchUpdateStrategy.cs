using System;
using System.IO;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.CM.Common;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable
{
    /// <summary>
    /// First tries to find exactly the same item in the new tree to avoid downloading
    /// the file. If it's not possible, it means that the file is going to be downloaded.
    /// If a previous version was stored in a void cache it will not be able to update
    /// the file.
    /// </summary>
    internal static class SwitchUpdateStrategy
    {
        /// <summary>
        /// Prefills the shared cache with the revisions that changed between two trees of the same
        /// repository. It returns early on a different repository or an identical root revision.
        /// </summary>
        internal static void Update(
            Node oldTree,
            Node newTree,
            IUpdateFileCache cache,
            IUpdateFileDownloader fileDownloader)
        {
            Node.Controlled oldTreeControlled = oldTree.ControlledInfo;
            Node.Controlled newTreeContrlled = newTree.ControlledInfo;

            if (!oldTreeControlled.RepSpec.Equals(newTreeContrlled.RepSpec))
                return;

            if (oldTreeControlled.RevInfo.Id == newTreeContrlled.RevInfo.Id)
                return;

            int startTime = Environment.TickCount;

            DownloadSize downloadSize = new DownloadSize();
            Queue<MountTrees> pendingMounts = new Queue<MountTrees>();
            pendingMounts.Enqueue(new MountTrees(oldTree, newTree));

            // Xlinked mounts are processed breadth-first. Downloads queued for each mount are
            // flushed before the next mount is handled.
            while (pendingMounts.Count > 0)
            {
                MountTrees trees = pendingMounts.Dequeue();

                if (UpdateMount(trees, cache, fileDownloader, pendingMounts, downloadSize))
                    fileDownloader.DownloadAll();
            }

            mLog.DebugFormat("Downloading from server {0}.",
                SizeConverter.ConvertToSizeString(downloadSize.FromServer));

            mLog.DebugFormat(
                "Download completed. Total downloaded size {0} in {1} ms. Downloaded from server {2}.",
                SizeConverter.ConvertToSizeString(downloadSize.Total),
                Environment.TickCount - startTime,
                SizeConverter.ConvertToSizeString(downloadSize.FromServer));
        }

        static bool UpdateMount(
            MountTrees trees,
            IUpdateFileCache cache,
            IUpdateFileDownloader fileDownloader,
            Queue<MountTrees> pendingMounts,
            DownloadSize downloadSize)
        {
            // here we have two trees for the switch operation.
            MountNodesIndexedByItemId.Index indexedItemIdOld =
                MountNodesIndexedByItemId.Build(trees.Old);

            // this method will update the tree replacing only the files/folders that
            // are considered equals in the two trees. Equals contemplates same structure and
            // same revision. If an item is new or its revision changed a new search process
            // is triggered.
            Queue<Node> pendingNodes = new Queue<Node>();
            pendingNodes.Enqueue(trees.New);

            bool hasPendingDownloads = false;

            while (pendingNodes.Count > 0)
            {
                Node node = pendingNodes.Dequeue();

                List<Node> children = node.GetChildrenCopy();

                if (children == null)
                    continue;

                foreach (Node child in children)
                {
                    Node.Controlled controlledInfo = child.ControlledInfo;

                    if (controlledInfo == null)
                        continue;

                    // Xlink nodes are never descended into here. Only a changed changeset queues
                    // their subtree as a separate mount.
                    if (UpdateXlink(
                        controlledInfo, indexedItemIdOld, child, 
                        pendingMounts)) continue;

                    if (UpdateChild(controlledInfo, indexedItemIdOld, child,
                        cache, fileDownloader, pendingNodes, downloadSize))
                        hasPendingDownloads = true;
                }
            }

            return hasPendingDownloads;
        }

        static bool UpdateChild(
            Node.Controlled controlledInfo,
            MountNodesIndexedByItemId.Index indexedItemIdOld,
            Node child,
            IUpdateFileCache cache,
            IUpdateFileDownloader fileDownloader,
            Queue<Node> pendingNodes,
            DownloadSize downloadSize)
        {
            Node found;

            if (!indexedItemIdOld.Items.TryGetValue(
                controlledInfo.RevInfo.ItemId, out found))
            {
                // An item not present in the old tree is only searched for matches in its
                // children; nothing is downloaded for it.
                if (child.GetChildrenCount() > 0)
                    pendingNodes.Enqueue(child);

                return false;
            }

            Node.Controlled oldControlled = found.ControlledInfo;

            // if old and new ones are the same, we can leave them as they are
            if (controlledInfo.RevInfo.Id == oldControlled.RevInfo.Id)
                return false;

            // keep iterating until find a node with the same item ids.
            if (child.GetChildrenCount() > 0)
            {
                pendingNodes.Enqueue(child);
                return false;
            }

            if (child.IsDirectory())
                return false;

            // Only download if file is not checked out
            if (controlledInfo.IsCheckedOut)
                return false;

            long downloadedRevSize = controlledInfo.RevInfo.Size;

            // Empty revisions are skipped, so they add nothing to the size totals.
            if (downloadedRevSize == 0)
                return false;

            // check if the old file exists before downloading the new one: maybe
            // it has not been updated.
            if (!File.Exists(cache.GetFilePath(oldControlled.RepSpec.Server,
                oldControlled.RevInfo)))
                return false;

            // Total counts every revision needed; FromServer counts only those not already in the
            // cache.
            downloadSize.Total += downloadedRevSize;

            string outputFile = cache.GetFilePath(controlledInfo.RepSpec.Server,
                controlledInfo.RevInfo);

            if (File.Exists(outputFile))
                return false;

            downloadSize.FromServer += downloadedRevSize;

            // The parent folder is created up front so the downloader can write outputFile.
            string parentFolder = GetParentWinFspPath.Get(outputFile);

            if (!Directory.Exists(parentFolder))
                Directory.CreateDirectory(parentFolder);

            fileDownloader.Download(
                controlledInfo.RepSpec,
                controlledInfo.RevInfo,
                outputFile);

            return true;
        }

        static bool UpdateXlink(
            Node.Controlled controlledInfo,
            MountNodesIndexedByItemId.Index indexedItemIdOld,
            Node child,
            Queue<MountTrees> pendingMounts)
        {
            ClientXlink childXlink = controlledInfo.Xlink;

            if (childXlink == null)
                return false;

            Node oldXlinkNode;
            if (indexedItemIdOld.Xlinks.TryGetValue(
                childXlink.GUID,
                out oldXlinkNode))
            {
                Node.Controlled oldXlinkInfo = oldXlinkNode.ControlledInfo;
                ClientXlink oldXlink = oldXlinkInfo.Xlink;
                if (oldXlink.ChangesetGuid != childXlink.ChangesetGuid)
                {
                    // Continue update with mounted workspace.
                    pendingMounts.Enqueue(new MountTrees(oldXlinkNode, child));
                }
            }
            return true;
        }

        static readonly ILog mLog =
            LogManager.GetLogger("SwitchUpdateStrategy");

        private struct MountTrees
        {
            internal readonly Node Old;
            internal readonly Node New;

            internal MountTrees(Node oldMountRoot, Node newMountRout)
            {
                Old = oldMountRoot;
                New = newMountRout;
            }
        }

        private class DownloadSize
        {
            internal long Total;
            internal long FromServer;
        }
    }
}
