/*
 * Produces a listed, read-only report of every file in the workspace tree, giving its control
 * state, where its content lives, its size, extension and path. Each read-access setup takes the
 * instance lock for up to one minute and collects statuses from the root node with
 * WalkTree.GetFileStatuses. It then rewrites the local content file as a tab-separated table and
 * records its size. Reads open that file, and writes or resets return null.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;
using PlasticFs.Writable.Virtual;

using Codice.CM.Common;

namespace PlasticFs.Writable.Virtual
{
    internal class PlasticVfsFilesStatus : IVirtualFile
    {
        internal PlasticVfsFilesStatus(
            Node node,
            Node rootNode,
            VirtualFiles virtualFiles,
            FileCache fileCache,
            WorkspaceLocalFiles localFiles)
        {
            mNode = node;
            mRootNode = rootNode;
            mVirtualFiles = virtualFiles;
            mFileCache = fileCache;

            mLocalFiles = localFiles;
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return true;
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

        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
        {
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

                // The whole report is regenerated on each successful read-access setup.
                UpdateFileContent();

                return true;
            }
            finally
            {
                if (bGotLock)
                    Monitor.Exit(mSyncLock);
            }
        }

        void UpdateFileContent()
        {
            string contentPath = mLocalFiles.GetPathForFile(
                mNode.GetNodeId());

            var fileStatuses = WalkTree.GetFileStatuses(
                mRootNode, mVirtualFiles, mFileCache);
            
            long size = WriteTreeFileStatus(
                contentPath,
                fileStatuses);

            mNode.UpdateWriteLocalInfo(
                DateTime.UtcNow,
                size);
        }

        /// <summary>
        /// Writes a header row and one row per status, with padded text columns and a right-aligned
        /// 19-character size column, and returns the number of bytes written.
        /// </summary>
        static long WriteTreeFileStatus(
            string contentPath,
            System.Collections.Generic.List<WalkTree.FileStatus> fileStatuses)
        {
            using (FileStream fs = new FileStream(
                contentPath,
                FileMode.Create,
                FileAccess.Write))
            using (StreamWriter writer = new StreamWriter(fs))
            {
                // Field widths pad but never cut: the Type column is 10 wide, so "Private" gets
                // three trailing spaces while "Controlled" fills it exactly. The size column
                // right-aligns numbers, so 42 is printed after 17 spaces.
                writer.WriteLine($"{"Type",-10}\t{"Content",-7}\t{"Size(bytes)",19}\t{"Extension",-10}\t{"Path"}");

                foreach (var fileStatus in fileStatuses)
                {
                    var type = fileStatus.IsControlled ? "Controlled" : "Private";
                    string content;

                    // Shared and Virtual map to their own names; every other content kind is
                    // reported as Local.
                    switch (fileStatus.ContentKind)
                    {
                        case WalkTree.FileStatus.ContentKinds.Shared:
                            content = "Shared";
                            break;
                        case WalkTree.FileStatus.ContentKinds.Virtual:
                            content = "Virtual";
                            break;
                        default:
                            content = "Local";
                            break;
                    }

                    writer.WriteLine($"{type,-10}\t{content,-7}\t{fileStatus.Size,19}\t{fileStatus.Extension,-10}\t{fileStatus.Path}");
                }

                writer.Flush();
                // After Flush, Position equals the number of bytes written to the freshly
                // truncated file, and that value becomes the node size.
                return fs.Position;
            }
        }

        /// <summary>
        /// Serializes report regeneration between concurrent setups.
        /// </summary>
        readonly object mSyncLock = new object();
        readonly Node mNode;
        readonly Node mRootNode;

        readonly VirtualFiles mVirtualFiles;
        readonly FileCache mFileCache;
        readonly WorkspaceLocalFiles mLocalFiles;
    }
}
