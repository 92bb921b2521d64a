/*
 * Prefetches the contents of controlled, non-checked-out files into a local file cache, smallest
 * files first, until a byte budget is used up. Run walks the tree breadth-first through FillFiles
 * and sorts the collected files by size. GetFileRevisionToDownloadByRepSpec then picks the ones
 * that fit the budget and groups them by repository, each group ordered by revision id. For each
 * repository, revisions already in the cache are counted but skipped, and the rest are handed to
 * the downloader until the cache reaches its usage limit. DownloadAll is then called once for that
 * repository, and any exception is logged and ends the prefetch.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.LogWrapper;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable
{
    internal static class InitialUpdateStrategy
    {
        internal static void Run(object o)
        {
            // The argument is cast before the try block, so a value that is not an Info throws out
            // of Run instead of being logged.
            Info info = (Info)o;

            try
            {
                int totalStartTime = Environment.TickCount;

                List<Node.Controlled> controlledFiles = new List<Node.Controlled>();
                FillFiles(info.RootNode, controlledFiles);
                // With no eligible files the method returns without logging any totals.
                if (controlledFiles.Count == 0)
                {
                    return;
                }

                // Ascending size order lets the budget loop fit as many small files as possible
                // before a larger one stops it.
                controlledFiles.Sort(new ControlledFileSizeComparer());

                Dictionary<RepositorySpec, List<RevisionInfo>> byRepSpec =
                    GetFileRevisionToDownloadByRepSpec(controlledFiles, info.SizeToPrefetch);

                // The pre-download sizes count every selected revision that ends up in the cache,
                // whether it was already there or is downloaded now. The actual sizes count only
                // the revisions passed to Download.
                long totalPreDownloadSize = 0, totalActualDownloadSize = 0;

                foreach (KeyValuePair<RepositorySpec, List<RevisionInfo>> kpRepSpec in byRepSpec)
                {
                    int partStartTime = Environment.TickCount;
                    long partialPreDownloadSize = 0, partialActualDownloadSize = 0;

                    var repSpec = kpRepSpec.Key;

                    foreach (RevisionInfo revInfo in kpRepSpec.Value)
                    {
                        string filePath = info.Cache.GetFilePath(repSpec.Server, revInfo);

                        if (File.Exists(filePath))
                        {
                            partialPreDownloadSize += revInfo.Size;
                            continue;
                        }

                        // Once the cache holds at least CacheUsageLimit bytes, the rest of this
                        // repository's list is abandoned. Later repositories still run and reach
                        // the same check.
                        if (info.Cache.GetTotalSizeInBytes() >= info.CacheUsageLimit)
                        {
                            break;
                        }

                        partialPreDownloadSize += revInfo.Size;
                        partialActualDownloadSize += revInfo.Size;

                        // The cache path may sit in a directory that does not exist yet, so its
                        // parent is created before the path is given to Download.
                        string parentPath = GetParentWinFspPath.Get(filePath);
                        if (!Directory.Exists(parentPath))
                        {
                            Directory.CreateDirectory(parentPath);
                        }

                        info.FileDownloader.Download(repSpec, revInfo, filePath);
                    }

                    mLog.DebugFormat("Downloading from {0} {1}.",
                        repSpec,
                        SizeConverter.ConvertToSizeString(partialActualDownloadSize));

                    // DownloadAll runs once per repository, after Download has been called for
                    // each of its selected revisions that was not skipped.
                    info.FileDownloader.DownloadAll();

                    mLog.DebugFormat(
                        "Prefetch size {0} in {1} ms. Downloaded from {2} {3}.",
                        SizeConverter.ConvertToSizeString(partialPreDownloadSize),
                        Environment.TickCount - partStartTime,
                        repSpec,
                        SizeConverter.ConvertToSizeString(partialActualDownloadSize));

                    totalPreDownloadSize += partialPreDownloadSize;
                    totalActualDownloadSize += partialActualDownloadSize;
                }

                mLog.DebugFormat(
                    "Total prefetch size {0} in {1} ms. Actually downloaded from server {2}.",
                    SizeConverter.ConvertToSizeString(totalPreDownloadSize),
                    Environment.TickCount - totalStartTime,
                    SizeConverter.ConvertToSizeString(totalActualDownloadSize));
            }
            catch (Exception ex)
            {
                // Errors only go to the log, so the caller of Run gets no signal that the prefetch
                // stopped early.
                mLog.Error("Error: " + ex.Message);
                mLog.Debug("StackTrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Breadth-first walk from rootNode that adds the controlled info of every controlled,
        /// non-checked-out file. A node without controlled info is skipped together with its whole
        /// subtree. A directory is only enqueued when it has children.
        /// </summary>
        static void FillFiles(Node rootNode, List<Node.Controlled> controlledFiles)
        {
            if (rootNode.GetChildrenCount() == 0)
            {
                return;
            }

            Queue<Node> nodes = new Queue<Node>();

            nodes.Enqueue(rootNode);

            while (nodes.Count > 0)
            {
                List<Node> children = nodes.Dequeue().GetChildrenCopy();

                // A null child list is treated like an empty directory.
                if (children == null)
                {
                    continue;
                }

                foreach (Node childNode in children)
                {
                    Node.Controlled controlledInfo = childNode.ControlledInfo;
                    if (controlledInfo == null)
                    {
                        continue;
                    }

                    if (!childNode.IsDirectory())
                    {
                        if (!controlledInfo.IsCheckedOut)
                        {
                            controlledFiles.Add(controlledInfo);
                        }

                        continue;
                    }

                    if (childNode.GetChildrenCount() != 0)
                    {
                        nodes.Enqueue(childNode);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the size-sorted list, skipping zero-size files and adding each file while the
        /// running total stays within maxSizeToDownload. For example, with sizes 0, 10, 20 and 50
        /// and a budget of 40: 0 is skipped, 10 and 20 are taken for a total of 30, and 50 would
        /// make 80, so the loop stops. Because the input is sorted, no later file could fit either.
        /// </summary>
        static Dictionary<RepositorySpec, List<RevisionInfo>> GetFileRevisionToDownloadByRepSpec(
            List<Node.Controlled> controlledFiles,
            long maxSizeToDownload)
        {
            Dictionary<RepositorySpec, List<RevisionInfo>> result =
                new Dictionary<RepositorySpec, List<RevisionInfo>>();

            long totalSize = 0;

            foreach (Node.Controlled controlled in controlledFiles)
            {
                long fileSize = controlled.RevInfo.Size;

                if (fileSize == 0)
                {
                    continue;
                }

                if (totalSize + fileSize > maxSizeToDownload)
                {
                    break;
                }

                List<RevisionInfo> revInfos;
                if (!result.TryGetValue(controlled.RepSpec, out revInfos))
                {
                    revInfos = new List<RevisionInfo>();
                    result.Add(controlled.RepSpec, revInfos);
                }

                revInfos.Add(controlled.RevInfo);
                totalSize += fileSize;
            }

            // Within each repository the revisions are reordered by id, so downloads for a
            // repository follow revision id order rather than size order.
            foreach (List<RevisionInfo> revInfos in result.Values)
            {
                revInfos.Sort(delegate (RevisionInfo x, RevisionInfo y)
                {
                    return Comparer<long>.Default.Compare(x.Id, y.Id);
                });
            }

            return result;
        }

        /// <summary>
        /// Orders by revision size, ascending. A null entry sorts after every non-null one, and the
        /// same reference, or two nulls, compares equal.
        /// </summary>
        class ControlledFileSizeComparer : IComparer<Node.Controlled>
        {
            int IComparer<Node.Controlled>.Compare(Node.Controlled x, Node.Controlled y)
            {
                if (x == y)
                {
                    return 0;
                }

                if (x == null)
                {
                    return 1;
                }

                if (y == null)
                {
                    return -1;
                }

                return x.RevInfo.Size.CompareTo(y.RevInfo.Size);
            }
        }

        /// <summary>
        /// Run receives this bundle through its single object parameter and casts it back.
        /// SizeToPrefetch is the byte budget for selecting files; CacheUsageLimit caps the cache's
        /// total size while downloading.
        /// </summary>
        internal struct Info
        {
            internal readonly Node RootNode;
            internal readonly long SizeToPrefetch;
            internal readonly ulong CacheUsageLimit;
            internal readonly IUpdateFileCache Cache;
            internal readonly IUpdateFileDownloader FileDownloader;

            internal Info(
                Node node,
                long sizeToPrefetch,
                ulong cacheUsageLimit,
                IUpdateFileCache cache,
                IUpdateFileDownloader fileDownloader)
            {
                RootNode = node;
                SizeToPrefetch = sizeToPrefetch;
                CacheUsageLimit = cacheUsageLimit;
                Cache = cache;
                FileDownloader = fileDownloader;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("InitialUpdateStrategy");
    }
}
