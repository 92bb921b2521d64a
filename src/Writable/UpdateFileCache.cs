/*
 * Adapts a FileCache to IUpdateFileCache: each member passes its arguments straight to the wrapped
 * cache and returns its result unchanged, with ContainsRevision mapped onto FileCache.Contains.
 */
using Codice.CM.Common;
using PlasticFs.Writable.SharedCache;

namespace PlasticFs.Writable
{
    internal class UpdateFileCache : IUpdateFileCache
    {
        internal UpdateFileCache(FileCache fileCache)
        {
            mFileCache = fileCache;
        }

        /// <summary>
        /// SwitchUpdateStrategy uses this to locate the cached file of an old or new revision.
        /// </summary>
        string IUpdateFileCache.GetFilePath(
            string server, RevisionInfo revInfo)
        {
            return mFileCache.GetFilePath(server, revInfo);
        }

        ulong IUpdateFileCache.GetTotalSizeInBytes()
        {
            return mFileCache.GetTotalSizeInBytes();
        }

        bool IUpdateFileCache.ContainsRevision(
            string server, RepId repId, long revId)
        {
            return mFileCache.Contains(server, repId, revId);
        }

        string IUpdateFileCache.GetRepositoryPath(
            string server, RepId repId)
        {
            return mFileCache.GetRepositoryPath(server, repId);
        }

        /// <summary>
        /// Unlike the other members this is public rather than an explicit interface
        /// implementation, so it can be called on the class directly.
        /// </summary>
        public string GetRevisionFileNameAndFolderName(long revId, out string revFolderName)
        {
            return mFileCache.GetRevisionFileNameAndFolderName(revId, out revFolderName);
        }

        readonly FileCache mFileCache;
    }
}
