/*
 * Publishes, as a hidden one-byte virtual file, whether a selector change has finished. Through
 * ISetSelectorProgress, SetInProgress clears a shared flag and SetAsFinished sets it, each
 * throwing if the lock is not taken within one minute. Each read rewrites the file under the same
 * lock, as byte 1 when finished or 0 when in progress, before opening it. The node size is pinned
 * to 1 in setup and after each rewrite.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.Virtual
{
    internal class PlasticSetSelectorProgress : IVirtualFile,
        ISetSelectorProgress
    {
        internal PlasticSetSelectorProgress(
            Node node,
            WorkspaceLocalFiles localFiles)
        {
            mNode = node;
            mLocalFiles = localFiles;
        }

        void ISetSelectorProgress.SetInProgress()
        {
            bool bGotLock = false;

            try
            {
                Monitor.TryEnter(
                    mSyncLock,
                    60000,
                    ref bGotLock);

                if (!bGotLock)
                    throw new Exception(
                        "plastic.setselectorprogress is locked");

                mbFinished = false;
            }
            finally
            {
                if (bGotLock)
                    Monitor.Exit(mSyncLock);
            }
        }

        void ISetSelectorProgress.SetAsFinished()
        {
            bool bGotLock = false;

            try
            {
                Monitor.TryEnter(
                    mSyncLock,
                    60000,
                    ref bGotLock);

                if (!bGotLock)
                    throw new Exception(
                        "plastic.setselectorprogress is locked");

                mbFinished = true;
            }
            finally
            {
                if (bGotLock)
                    Monitor.Exit(mSyncLock);
            }
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return false;
        }

        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
        {
            // Only read-access requests are set up; the content itself is written later by
            // OpenForReading.
            if (!GrantedAccess.IsReadAccess(fsRights))
                return false;

            bool bGotLock = false;

            try
            {
                Monitor.TryEnter(
                    mSyncLock,
                    60000,
                    ref bGotLock);

                if (!bGotLock)
                    return false;

                // just fake size.
                mNode.UpdateSize(1);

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
            string path = mLocalFiles.GetPathForFile(mNode.GetNodeId());

            bool bGotLock = false;

            try
            {
                Monitor.TryEnter(
                    mSyncLock,
                    60000,
                    ref bGotLock);

                // Returns null when the lock stays busy for one minute, whereas the setters throw
                // in that case.
                if (!bGotLock)
                    return null;

                // Rewriting at each open while holding the lock means the returned stream reflects
                // the flag as of this open, not as of setup.
                WriteContent(path, mbFinished);

                mNode.UpdateSize(1);

                FileStream result = BuildFileStream.Build(path,
                    FileMode.Open,
                    FileAccess.Read);

                return result;
            }
            finally
            {
                if (bGotLock)
                    Monitor.Exit(mSyncLock);
            }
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
        /// Truncates the file and writes one byte, so its length is always 1, matching the size set
        /// on the node.
        /// </summary>
        static void WriteContent(string path, bool value)
        {
            using (FileStream fs = new FileStream(
                path,
                FileMode.Create,
                FileAccess.Write))
            {
                fs.WriteByte(value ? (byte)1 : (byte)0);
            }
        }

        readonly object mSyncLock = new object();
        readonly Node mNode;
        readonly WorkspaceLocalFiles mLocalFiles;

        /// <summary>
        /// Starts false, so a read before SetAsFinished is ever called reports 0.
        /// </summary>
        bool mbFinished;
    }
}
