/*
 * Copies the cached content of a controlled file into the workspace's local file for that node,
 * replacing any copy already there. The content comes from the shared FileCache, which is given
 * the downloader, request stats, access recorder and notifier. A checked-out node whose local file
 * already exists is left alone, so its current content is kept. Nodes without controlled info are
 * ignored. Any error is logged instead of thrown, so a caller cannot tell a failed copy from a
 * successful one.
 */
using System;
using System.IO;

using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;

using Codice.LogWrapper;

namespace PlasticFs.Writable
{
    internal class SaveControlledContentAsPrivate : ISaveControlledContentAsPrivate
    {
        internal SaveControlledContentAsPrivate(
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            mFileCache = fileCache;
            mFileDownloader = fileDownloader;
            mLocalFiles = localFiles;
            mFsRequestStats = fsRequestStats;
            mRecordItemAccess = recordItemAccess;
            mShowNotification = showNotification;
        }

        void ISaveControlledContentAsPrivate.Save(Node node, string path)
        {
            try
            {
                Node.Controlled controlled = node.ControlledInfo;
                if (controlled == null)
                    return;

                string privateContentPath = mLocalFiles.GetPathForFile(node.GetNodeId());

                if (controlled.IsCheckedOut && File.Exists(privateContentPath))
                    return;

                // GetFile returns a path to the cached file, and that file is copied with
                // overwrite so an older local copy is replaced.
                File.Copy(mFileCache.GetFile(controlled.RepSpec, controlled.RevInfo,
                    path, mFileDownloader, mFsRequestStats, mRecordItemAccess, mShowNotification),
                    privateContentPath,
                    overwrite: true);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Could copy local content for item '{0}': {1}",
                    path, ex.Message);

                if (mLog.IsDebugEnabled())
                {
                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);
                }
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");

        readonly FileCache mFileCache;
        readonly FileCache.IFileDownloader mFileDownloader;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly IShowNotification mShowNotification;
        readonly FsRequestStats mFsRequestStats;
        readonly RecordItemAccess mRecordItemAccess;
    }
}
