/*
 * Exposes a listed virtual file whose only content is the file system name given at construction.
 * Each read-access setup rewrites that name into the node's local content file under a one-minute
 * lock and updates the node's time and size. Reads then open that file, and writing or resetting
 * returns null.
 */
using System;
using System.Security.AccessControl;
using System.IO;
using System.Threading;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.Virtual
{
    internal class PlasticDynamic : IVirtualFile
    {
        internal PlasticDynamic(Node node, string fsName, WorkspaceLocalFiles localFiles)
        {
            mNode = node;
            mFsName = fsName;
            mLocalFiles = localFiles;
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return true;
        }

        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
        {
            if (!GrantedAccess.IsReadAccess(fsRights))
                return false;

            // If the lock is not obtained within 60000 ms, setup fails instead of blocking the
            // request.
            bool bGotLock = false;

            try
            {
                Monitor.TryEnter(
                    mSyncLock,
                    60000,
                    ref bGotLock);

                if (!bGotLock)
                    return false;

                long size = WriteContent(
                    mLocalFiles.GetPathForFile(mNode.GetNodeId()),
                    mFsName);

                mNode.UpdateWriteLocalInfo(DateTime.UtcNow, size);
                return true;
            }
            finally
            {
                if (bGotLock)
                    Monitor.Exit(mSyncLock);
            }
        }

        void IVirtualFile.ContentChanged()
        {
        }

        FileStream IVirtualFile.OpenForReading()
        {
            return BuildFileStream.Build(
                mLocalFiles.GetPathForFile(mNode.GetNodeId()),
                FileMode.Open,
                FileAccess.Read);
        }

        FileStream IVirtualFile.OpenForWriting()
        {
            return null;
        }

        FileStream IVirtualFile.OpenForReset()
        {
            return null;
        }

        void IVirtualFile.CloseFile(FileStream fileStream)
        {
            fileStream.Close();
        }

        /// <summary>
        /// Truncates the file, writes fsName with no trailing newline and returns its byte length.
        /// The Flush makes the buffered text count in fs.Length, so with the default UTF-8 encoding
        /// and no preamble, fsName "abc" gives 3.
        /// </summary>
        static long WriteContent(string path, string fsName)
        {
            using (FileStream fs = new FileStream(
                path,
                FileMode.Create,
                FileAccess.Write))
            using (StreamWriter writer = new StreamWriter(fs))
            {
                writer.Write(fsName);
                writer.Flush();

                return fs.Length;
            }
        }

        /// <summary>
        /// Keeps concurrent setups from writing the content file at the same time.
        /// </summary>
        readonly object mSyncLock = new object();
        readonly Node mNode;
        readonly string mFsName;

        readonly WorkspaceLocalFiles mLocalFiles;
    }
}
