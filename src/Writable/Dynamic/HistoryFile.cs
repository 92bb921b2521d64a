/*
 * Represents one open history revision. It keeps the virtual node, the id of the controlled file
 * it belongs to, and a RevisionInfo copied from the history revision. Its content is fetched
 * through the shared file cache. A reference count tracks how many opens share it.
 */
using Codice.CM.Common;
using Codice.Client.Commands;

namespace PlasticFs.Writable.Dynamic
{
    internal class HistoryFile
    {
        internal Tree.Node Node { get { return mNode; } }
        internal uint TargetId { get { return mTargetId; } }

        internal HistoryFile(
            Tree.Node node,
            Tree.Node targetNode,
            HistoryRevision historyRev,
            IShowNotification showNotification)
        {
            mNode = node;
            mTargetId = targetNode.GetNodeId();
            // targetNode must carry controlled info, because its RepSpec is read here without a
            // check.
            mRepSpec = targetNode.ControlledInfo.RepSpec;

            // Copies from the history revision the fields the cache lookup relies on: id,
            // repository id, size, parent, hash and type.
            mRevInfo = new RevisionInfo()
            {
                Id = historyRev.Id,
                RepId = historyRev.RepId,
                Size = historyRev.Size,
                ParentId = historyRev.ParentRevisionId,
                Hash = historyRev.Hash,
                Type = historyRev.Type
            };

            mShowNotification = showNotification;
        }

        internal void RefAcquire()
        {
            mCountReferences.Acquire();
        }

        internal bool RefRelease()
        {
            return mCountReferences.Release();
        }

        internal string GetFileFromCache(
            SharedCache.FileCache fileCache,
            SharedCache.FileCache.IFileDownloader fileDownloader,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordItemAccess)
        {
            // The history node's name, not the controlled file's name, is passed to the cache.
            return fileCache.GetFile(
                mRepSpec, mRevInfo, Node.Name, fileDownloader,
                fsRequestStats, recordItemAccess, mShowNotification);
        }

        readonly Tree.Node mNode;
        readonly RepositorySpec mRepSpec;
        readonly uint mTargetId;
        readonly RevisionInfo mRevInfo;
        readonly IShowNotification mShowNotification;

        /// <summary>
        /// Not readonly, because Acquire and Release change the counter in place.
        /// </summary>
        CountReferences mCountReferences;
    }
}
