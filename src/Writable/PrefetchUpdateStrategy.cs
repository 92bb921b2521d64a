/*
 * Prefetches revision contents into the local update cache for the controlled files under a base
 * path that match a set of filter rules. Run finds the base node, turns each request into a Filter
 * rule and walks the matching nodes. Checked-out files and revisions already in the cache are
 * counted as skipped. Every other revision gets its cache subfolder created if needed and is
 * handed to the downloader, which gets one DownloadAll call after the loop. Any exception is
 * logged and swallowed, so Run never throws to its caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Matcher;
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.BaseCommands.Download;

using PlasticFs.Writable.Tree;

using Codice.LogWrapper;

namespace PlasticFs.Writable
{
    internal class PrefetchUpdateStrategy
    {
        /// <summary>
        /// Treats two specs as the same repository when the names match exactly and the servers
        /// match ignoring case, whatever instance each key is. Hashing by Name alone is consistent
        /// with that, because equal specs always have equal names.
        /// </summary>
        private class RepositorySpecEqualityComparer : IEqualityComparer<RepositorySpec>
        {
            bool IEqualityComparer<RepositorySpec>.Equals(RepositorySpec x, RepositorySpec y)
            {
                if (ReferenceEquals(x, y))
                    return true;

                if (!x.Name.Equals(y.Name))
                    return false;

                return x.Server.Equals(y.Server, StringComparison.OrdinalIgnoreCase);
            }

            int IEqualityComparer<RepositorySpec>.GetHashCode(RepositorySpec obj)
            {
                return obj.Name.GetHashCode();
            }
        }

        internal static void Run(
            Node rootNode,
            string prefetchBasePath,
            string[] prefetchRequests,
            IUpdateFileCache cache,
            IUpdateFileDownloader fileDownloader)
        {
            int beginTimestamp = Environment.TickCount;

            int downloadedCount = 0;
            int alreadyInCacheCount = 0;

            long totalSize = 0;

            try
            {
                Node prefetchBaseNode = WalkTree.Find(rootNode, prefetchBasePath);

                // A missing base path is only a warning, and nothing is queued or downloaded.
                if (prefetchBaseNode == null)
                {
                    mLog.WarnFormat(
                        "Was asked to prefetch revisions from a path that doesn't exist: '{0}'",
                        prefetchBasePath);
                    return;
                }

                mLog.DebugFormat(
                    "Start processing for basepath '{0}' with requests '{1}'",
                    prefetchBasePath, string.Join(", ", prefetchRequests));

                // Each request string becomes one rule, matched with PathHelper's path comparer,
                // comparison mode and case-insensitivity flag.
                Filter filter = new Filter(PathHelper.GetPathComparer(),
                                           PathHelper.GetPathComparison(),
                                           PathHelper.IsCaseInsensitiveFs());

                foreach (string request in prefetchRequests)
                    filter.AddRule(request);

                List<Node> matchingNodes = WalkTree.FindControlledFilesMatches(prefetchBaseNode, filter);

                FsReader fsReader = new FsReader();

                var repositoryDirsCache =
                    new Dictionary<RepositorySpec, HashSet<string>>(
                        new RepositorySpecEqualityComparer());

                foreach (Node node in matchingNodes)
                {
                    Node.Controlled controlled = node.ControlledInfo;

                    // Matches without controlled info have no revision to fetch, so they are
                    // skipped without being counted.
                    if (controlled == null)
                        continue;

                    // A checked-out file is counted with the cached ones and is never queued here.
                    if (controlled.IsCheckedOut)
                    {
                        alreadyInCacheCount++;
                        continue;
                    }

                    RevisionInfo revInfo = controlled.RevInfo;

                    RepositorySpec repSpec = controlled.RepSpec;

                    if (cache.ContainsRevision(
                        repSpec.Server,
                        revInfo.RepId,
                        revInfo.Id))
                    {
                        alreadyInCacheCount++;
                        continue;
                    }

                    string repositoryPath = cache.GetRepositoryPath(
                        repSpec.Server,
                        revInfo.RepId);

                    // A repository's cache folder is listed only the first time one of its
                    // revisions needs downloading. Later revisions of that repository reuse the
                    // set.
                    if (!repositoryDirsCache.TryGetValue(repSpec, out HashSet<string> repositoryDirs))
                    {
                        repositoryDirs = InitRepositoryDirsCache(repositoryPath, fsReader);
                        repositoryDirsCache.Add(repSpec, repositoryDirs);
                    }

                    string filename = cache.GetRevisionFileNameAndFolderName(
                        revInfo.Id,
                        out var dir);

                    // A folder is created only when its name is not yet in the set, and the name
                    // is added right after. Example: two revisions that map to the same folder
                    // cause one CreateDirectory call.
                    if (!repositoryDirs.Contains(dir))
                    {
                        Directory.CreateDirectory(Path.Combine(repositoryPath, dir));
                        repositoryDirs.Add(dir);
                    }

                    string filePath = Path.Combine(repositoryPath, dir, filename);

                    // The count and size are tallied when a file is queued, before DownloadAll
                    // runs, so both log lines report the requested total.
                    downloadedCount++;
                    totalSize += revInfo.Size;

                    fileDownloader.Download(new DownloadFileInfo(
                        repSpec, revInfo, false, filePath, false));
                }

                mLog.DebugFormat(
                    "Downloading {0} revisions (skipped {1}) for a total size of {2}",
                    downloadedCount, alreadyInCacheCount, Codice.Client.Common.SizeConverter.ConvertToSizeString(totalSize));

                fileDownloader.DownloadAll();

                mLog.DebugFormat(
                    "Downloaded {0} in {1}.",
                    Codice.Client.Common.SizeConverter.ConvertToSizeString(totalSize),
                    TimeSpan.FromMilliseconds(Environment.TickCount - beginTimestamp));
            }
            catch (Exception e)
            {
                // The stack trace is logged only at debug level, and the exception is not
                // rethrown.
                mLog.ErrorFormat("There was an error prefetching files: {0}", e.Message);

                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// Returns the names of the entries directly under the repository cache folder, compared
        /// ignoring case. A null listing yields an empty set, so each needed folder gets created on
        /// first use.
        /// </summary>
        static HashSet<string> InitRepositoryDirsCache(
            string repositoryPath, FsReader fsReader)
        {
            HashSet<string> result = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

            IList<FsNode> nodes = fsReader.GetNodes(repositoryPath);

            if (nodes == null)
                return result;

            foreach (FsNode node in nodes)
                result.Add(node.Name);

            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("PrefetchUpdateStrategy");
    }
}
