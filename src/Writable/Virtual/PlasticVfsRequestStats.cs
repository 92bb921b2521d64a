/*
 * Serves a read-only virtual file whose content is a text table of request statistics, regenerated
 * on every read-access setup. TrySetup rejects non-read access, takes a per-instance lock for up
 * to 60 seconds, rewrites the node's local backing file from FsRequestStats and records the new
 * length on the tree node. OpenForReading then opens that same backing file, while the write-side
 * open methods return null and ContentChanged does no work.
 */
namespace PlasticFs.Writable.Virtual
{
    internal class PlasticVfsRequestStats : IVirtualFile
    {
        internal PlasticVfsRequestStats(
            Tree.Node node,
            FsRequestStats fsRequestStats,
            WorkspaceLocalFiles localFiles)
        {
            mNode = node;
            mFsRequestStats = fsRequestStats;
            mLocalFiles = localFiles;
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return true;
        }

        void IVirtualFile.ContentChanged()
        {
            // This should never be called, because the node is readonly
        }

        System.IO.FileStream IVirtualFile.OpenForReading()
        {
            return BuildFileStream.Build(
                mLocalFiles.GetPathForFile(mNode.GetNodeId()),
                System.IO.FileMode.Open, System.IO.FileAccess.Read);
        }

        System.IO.FileStream IVirtualFile.OpenForWriting()
        {
            // This should never be called, because the node is readonly
            return null;
        }

        System.IO.FileStream IVirtualFile.OpenForReset()
        {
            // This should never be called, because the node is readonly
            return null;
        }

        void IVirtualFile.CloseFile(System.IO.FileStream fileStream)
        {
            fileStream.Close();
        }

        bool IVirtualFile.TrySetup(System.Security.AccessControl.FileSystemRights fsRights)
        {
            // Setup fails for any request that lacks read access, so the content is only produced
            // for readers.
            if (!GrantedAccess.IsReadAccess(fsRights))
                return false;

            bool bLockTaken = false;

            try
            {
                // Waits up to 60000 ms (one minute), so two concurrent setups cannot rewrite the
                // same backing file at once; on timeout setup reports false instead of throwing.
                System.Threading.Monitor.TryEnter(mSyncLock, 60000, ref bLockTaken);

                if (!bLockTaken)
                    return false;

                UpdateFileContent();

                return true;
            }
            finally
            {
                if (bLockTaken)
                    System.Threading.Monitor.Exit(mSyncLock);
            }
        }

        void UpdateFileContent()
        {
            // Takes the method list as of the local current time and writes it; the returned byte
            // count becomes the node's recorded length.
            long len = WriteStats(
                mLocalFiles.GetPathForFile(mNode.GetNodeId()),
                mFsRequestStats.GetMethodList(System.DateTime.Now),
                mFsRequestStats.GetIntervalToMonitorInSec());

            // Records the UTC write time and exact length so the node's metadata matches the file
            // just rewritten.
            mNode.UpdateWriteLocalInfo(System.DateTime.UtcNow, len);
        }

        static long WriteStats(
            string path, FsRequestStats.MethodList methodList,
            int intervalToMonitorInSecs)
        {
            string strIntro = string.Format(
                "# Stats of the plasticfs requests during the last {0} seconds.",
                intervalToMonitorInSecs);

            using (var fileStream = new System.IO.FileStream(
                path,
                System.IO.FileMode.Create,
                System.IO.FileAccess.Write))
            using (var streamWriter = new System.IO.StreamWriter(fileStream))
            {
                streamWriter.WriteLine(strIntro);

                // Name is left-aligned in 15 characters, then count (8), total and average (12
                // each) right-aligned; for example an average of 3.33 ms is rounded and printed as
                // 3.
                streamWriter.WriteLine("{0,-15}{1,8}{2,12}{3,12}",
                    "Name", "Count", "Total(ms)", "Avg(ms)");

                foreach (FsRequestStats.MethodInfo methodInfo in methodList.Items)
                {
                    streamWriter.WriteLine("{0,-15}{1,8}{2,12}{3,12}",
                        methodInfo.MethodName,
                        methodInfo.LastSecRequestCount,
                        methodInfo.LastSecRequestTime,
                        (int)System.Math.Round(methodInfo.LastSecRequestAvg));
                }

                // Flush before reading Position, so buffered text is counted in the returned
                // length.
                streamWriter.Flush();

                // FileMode.Create started the file empty, so the position after flushing equals
                // the number of bytes written.
                return fileStream.Position;
            }
        }

        readonly Tree.Node mNode;
        readonly FsRequestStats mFsRequestStats;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly object mSyncLock = new object();
    }
}
