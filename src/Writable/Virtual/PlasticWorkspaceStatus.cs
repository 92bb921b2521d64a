/*
 * Serves a read-only virtual file whose content is the serialized list of workspace changes.
 * TrySetup must run before a read: it requires read access and takes the workspace content read
 * lock, then a private monitor. It recomputes only when the workspace version or the options read
 * from .plastic differ from the last run. Recomputing calls CalculateChanges.ForRootNode with file
 * type checking on, writes the result into the node's local file, and updates the node's size.
 * OpenForReading then opens that local file, while writes and resets are refused by returning
 * null.
 */
using System;
using System.IO;
using System.Threading;
using System.Security.AccessControl;
using System.Collections.Generic;

using CM = Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;

using FileCacheDownloader = PlasticFs.Writable.SharedCache.FileCache.IFileDownloader;

// The status file displays the status of the workspace tree, and its content is regenerated
// when the file is opened for reading and the workspace or the status options have changed.

// The .plastic/plastic.wkstatus.params file holds a 32-bit value with the workspace status
// options used when calculating the status. Without it, the default options are used.

namespace PlasticFs.Writable.Virtual
{
    internal class PlasticWorkspaceStatus : IVirtualFile
    {
        internal PlasticWorkspaceStatus(
            Node node,
            Node dotPlasticNode,
            string wkPath,
            WorkspaceContent wkContent,
            WorkspaceLocalFiles localFiles,
            VirtualFiles virtualFiles,
            FileCache fileCache,
            FileCacheDownloader fileDownloader,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            mNode = node;
            mDotPlasticNode = dotPlasticNode;

            mWkPath = wkPath;
            mWkContent = wkContent;

            mLocalFiles = localFiles;
            mVirtualFiles = virtualFiles;
            mFileCache = fileCache;
            mFileDownloader = fileDownloader;

            mFsRequestStats = fsRequestStats;
            mRecordItemAccess = recordItemAccess;

            mShowNotification = showNotification;
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return false;
        }

        ///  <exception cref="FileNotFoundException"></exception>
        ///  <exception cref="IOException"></exception>
        FileStream IVirtualFile.OpenForReading()
        {
            return BuildFileStream.Build(
                mLocalFiles.GetPathForFile(mNode.GetNodeId()),
                FileMode.Open,
                FileAccess.Read);
        }

        void IVirtualFile.ContentChanged()
        {
        }

        FileStream IVirtualFile.OpenForWriting()
        {
            return null;
        }

        FileStream IVirtualFile.OpenForReset()
        {
            return null;
        }

        /// <summary>
        /// Closes the stream with no further processing.
        /// </summary>
        void IVirtualFile.CloseFile(FileStream fileStream)
        {
            fileStream.Close();
        }

        /// <summary>
        /// Any request that is not read access fails, which keeps this file read-only.
        /// </summary>
        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
        {
            if (!GrantedAccess.IsReadAccess(fsRights))
                return false;

            // The workspace read lock is taken first and then mSyncLock, each waiting at most 60
            // seconds; a timeout on either returns false instead of blocking. The read lock keeps
            // the tree stable during the walk, and the monitor keeps two callers from rewriting
            // the file at once.
            if (!mWkContent.ReaderWriterLock.TryEnterReadLock(60000))
                return false;

            try
            {
                bool bIsLockAcquired = false;

                try
                {
                    // TryEnter with the ref flag lets the finally release the monitor only when it
                    // was actually taken.
                    Monitor.TryEnter(mSyncLock, 60000, ref bIsLockAcquired);
                    if (!bIsLockAcquired)
                        return false;

                    Codice.Client.Commands.WorkspaceStatusOptions options = CalculateWorkspaceStatusOptions(
                        mDotPlasticNode,
                        mLocalFiles);

                    int nowWkVersion = mWkContent.GetVersion();

                    // Both values must match, so changing the params file alone forces a rebuild
                    // even when the tree is unchanged.
                    if (nowWkVersion == mStatusWkVersion &&
                        options == mStatusOptions)
                        return true;

                    List<Codice.Client.BaseCommands.ChangeInfo> changes =
                        CalculateChanges.ForRootNode(
                            mWkPath,
                            options,
                            mWkContent.GetChangesTree(),
                            mWkContent.GetTree(),
                            mDotPlasticNode,
                            mVirtualFiles,
                            mLocalFiles,
                            mFileCache,
                            mFileDownloader,
                            mFsRequestStats,
                            mRecordItemAccess,
                            true,
                            mShowNotification);

                    // The file is written before the cached version and options are updated, so if
                    // writing throws, the next TrySetup tries again.
                    long fileSize = WriteWorkspaceStatusContent(
                        mLocalFiles.GetPathForFile(mNode.GetNodeId()),
                        changes);

                    // Refreshing the node's write time and size makes it report the length of the
                    // regenerated content.
                    mNode.UpdateWriteLocalInfo(DateTime.UtcNow, fileSize);

                    mStatusWkVersion = nowWkVersion;
                    mStatusOptions = options;

                    return true;
                }
                finally
                {
                    if (bIsLockAcquired)
                        Monitor.Exit(mSyncLock);
                }
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitReadLock();
            }
        }

        ///  <exception cref="FileNotFoundException"></exception>
        ///  <exception cref="ArgumentException"></exception>
        ///  <exception cref="ArgumentNullException"></exception>
        ///  <exception cref="PathTooLongException"></exception>
        ///  <exception cref="DirectoryNotFoundException"></exception>
        ///  <exception cref="IOException"></exception>
        ///  <exception cref="UnauthorizedAccessException"></exception>
        ///  <exception cref="ArgumentOutOfRangeException"></exception>
        ///  <exception cref="System.Security.SecurityException"></exception>
        static Codice.Client.Commands.WorkspaceStatusOptions CalculateWorkspaceStatusOptions(
            Node dotPlasticNode,
            WorkspaceLocalFiles localFiles)
        {
            Node node = dotPlasticNode.GetChildByName("plastic.wkstatus.params");
            if (node == null)
            {
                return CalculateChanges.BuilWorkspaceStatusOptions();
            }

            using (FileStream fileStream = new FileStream(
                       localFiles.GetPathForFile(node.GetNodeId()),
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                using (BinaryReader reader = new BinaryReader(fileStream))
                {
                    // BinaryReader reads the four bytes little-endian, and any extra bytes are
                    // ignored. A shorter file throws EndOfStreamException. The sharing flags let
                    // others keep the file open for reading, writing or deleting meanwhile.
                    return (Codice.Client.Commands.WorkspaceStatusOptions)reader.ReadUInt32();
                }
            }
        }

        ///  <exception cref="PathTooLongException"></exception>
        ///  <exception cref="DirectoryNotFoundException"></exception>
        ///  <exception cref="IOException"></exception>
        ///  <exception cref="UnauthorizedAccessException"></exception>
        ///  <exception cref="System.Security.SecurityException"></exception>
        static long WriteWorkspaceStatusContent(
            string path,
            List<Codice.Client.BaseCommands.ChangeInfo> changes)
        {
            // FileMode.Create truncates any old content, so the returned length covers only the
            // new serialization.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                Codice.Client.BaseCommands.SerializeChanges.Serialize(stream, changes);
                return stream.Length;
            }
        }

        /// <summary>
        /// Options and workspace version of the last generated content. Both start at their default
        /// of zero and are read and written only under mSyncLock.
        /// </summary>
        Codice.Client.Commands.WorkspaceStatusOptions mStatusOptions;
        int mStatusWkVersion;

        readonly object mSyncLock = new object();

        readonly VirtualFiles mVirtualFiles;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly WorkspaceContent mWkContent;

        readonly string mWkPath;

        readonly Node mDotPlasticNode;
        readonly Node mNode;

        readonly FileCache mFileCache;
        readonly FileCacheDownloader mFileDownloader;
        readonly IShowNotification mShowNotification;

        readonly FsRequestStats mFsRequestStats;
        readonly RecordItemAccess mRecordItemAccess;
    }
}
