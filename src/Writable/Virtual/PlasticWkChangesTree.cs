/*
 * Exposes the workspace's changes tree as a read-write virtual file whose binary content is kept
 * in step with the in-memory tree held by WorkspaceContent. A TreeState guarded by mSyncLock
 * tracks which side is newer. Update and ContentChanged only record in-memory or client-side
 * changes, TrySetup serializes the in-memory tree to the node's backing file when the state calls
 * for it, and CloseFile parses the file back into WorkspaceContent when the state reports
 * NeedsReadingFromFile. Whenever both locks are held, the workspace reader-writer lock is taken
 * first and mSyncLock inside it; each early mSyncLock check is released before the workspace lock
 * is requested.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.WorkspaceServer;
using Codice.Utils.Buffers;
using PlasticFs.Writable.Tree;
using PlasticFs.Writable.WkTree;

namespace PlasticFs.Writable.Virtual
{
    internal class PlasticWkChangesTree : IVirtualFile, IVirtualFileLastEdit
    {
        internal PlasticWkChangesTree(
             Tree.Node node,
             WorkspaceInfo wkInfo,
             WorkspaceContent wkContent,
             WorkspaceLocalFiles localFiles,
             LocalItemIdSequencer localItemIdSequencer)
        {
            mNode = node;
            mWorkspaceInfo = wkInfo;
            mWkContent = wkContent;
            mLocalFiles = localFiles;
            mLocalItemIdSequencer = localItemIdSequencer;
        }

        /// <summary>
        /// Returns the sequencer given to the constructor, the same one used when the file is
        /// parsed back.
        /// </summary>
        internal LocalItemIdSequencer GetLocalItemIdSequencer()
        {
            return mLocalItemIdSequencer;
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return true;
        }

        void IVirtualFileLastEdit.Update(System.DateTime utcNow)
        {
            bool bLockTaken = false;

            try
            {
                // Unlike TrySetup, a timeout here throws, so a missed lock surfaces as an error
                // instead of leaving the state unmarked.
                System.Threading.Monitor.TryEnter(
                    mSyncLock, 60000, ref bLockTaken);

                if (!bLockTaken)
                    throw new System.Exception(
                        "Can't update plastic.changes because it's locked.");

                // Records that the in-memory tree changed; TrySetup consults the resulting state
                // through NeedsWritingToFile before rewriting the file.
                mChangedTreeState.OnChangedInMemory();
            }
            finally
            {
                if (bLockTaken)
                    System.Threading.Monitor.Exit(mSyncLock);
            }
        }

        bool IVirtualFile.TrySetup(System.Security.AccessControl.FileSystemRights fsRights)
        {
            string path = mLocalFiles.GetPathForFile(mNode.GetNodeId());

            bool bLockTaken = false;

            try
            {
                System.Threading.Monitor.TryEnter(mSyncLock, 60000, ref bLockTaken);

                if (!bLockTaken)
                    return false;

                // Fast path under the instance lock only: an up-to-date state returns success
                // without touching the workspace lock.
                if (mChangedTreeState.CurrentState == TreeState.State.UpToDate)
                    return true;

                // Setup without read access never serializes the tree; at most it creates an empty
                // backing file when the state says none exists yet.
                if (!GrantedAccess.IsReadAccess(fsRights))
                {
                    // The item was just deleted from the cache, but we still have
                    // the metadata registered in PlasticFs to say that it presists.
                    // Just create the file with length 0 and say it's how it is now.
                    if (mChangedTreeState.CurrentState != TreeState.State.FileNotCreated)
                        return true;

                    // Creates or truncates the backing file to zero bytes and closes the handle at
                    // once.
                    System.IO.File.Create(path).Close();
                    // Records length 0 on the node with a write time one second before now.
                    mNode.UpdateWriteLocalInfo(System.DateTime.UtcNow.AddSeconds(-1), 0);
                    mChangedTreeState.OnFileCreated();
                    return true;
                }
            }
            finally
            {
                if (bLockTaken)
                    System.Threading.Monitor.Exit(mSyncLock);
            }

            // The workspace read lock is taken before the instance lock so the tree cannot be
            // replaced while it is serialized; a one-minute timeout yields false.
            if (!mWkContent.ReaderWriterLock.TryEnterReadLock(
                    60000))
                return false;

            try
            {
                bLockTaken = false;

                try
                {
                    System.Threading.Monitor.TryEnter(mSyncLock, 60000, ref bLockTaken);

                    if (!bLockTaken)
                        return false;

                    // The state is checked again because it can have changed between releasing the
                    // instance lock above and taking it again here.
                    if (!mChangedTreeState.NeedsWritingToFile())
                        return true;

                    // If GetChangesTree returns null, WriteChangedTree leaves an empty file and
                    // returns 0.
                    long len = WriteChangedTree(
                        path,
                        mWkContent.GetChangesTree());

                    mNode.UpdateWriteLocalInfo(System.DateTime.UtcNow, len);
                    // Marks file and memory as matching only after the node metadata has been
                    // updated.
                    mChangedTreeState.OnFileWrittenByPlasticFs();

                    return true;
                }
                finally
                {
                    if (bLockTaken)
                        System.Threading.Monitor.Exit(mSyncLock);
                }
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitReadLock();
            }
        }

        void IVirtualFile.ContentChanged()
        {
            bool bLockTaken = false;

            try
            {
                System.Threading.Monitor.TryEnter(
                    mSyncLock, 60000, ref bLockTaken);

                if (!bLockTaken)
                    throw new System.Exception(
                        "Can't update plastic.changes because it's locked.");

                // Records that a client wrote the file; CloseFile reads it back when the state
                // reports NeedsReadingFromFile.
                mChangedTreeState.OnFileChangedByClient();
            }
            finally
            {
                if (bLockTaken)
                    System.Threading.Monitor.Exit(mSyncLock);
            }
        }

        System.IO.FileStream IVirtualFile.OpenForReading()
        {
            return OpenFile(mNode, mLocalFiles);
        }

        System.IO.FileStream IVirtualFile.OpenForWriting()
        {
            return OpenFile(mNode, mLocalFiles);
        }

        System.IO.FileStream IVirtualFile.OpenForReset()
        {
            return OpenFile(mNode, mLocalFiles);
        }

        void IVirtualFile.CloseFile(System.IO.FileStream fileStream)
        {
            // Closes the client's stream first, then checks under the instance lock whether the
            // file must be parsed back; in any other state it returns without touching the
            // workspace.
            fileStream.Close();

            bool bLockTaken = false;

            try
            {
                System.Threading.Monitor.TryEnter(mSyncLock, 60000, ref bLockTaken);

                if (!bLockTaken)
                    throw new System.Exception(
                        "Can't get last write time of plastic.changes because it is locked.");

                if (mChangedTreeState.CurrentState != TreeState.State.NeedsReadingFromFile)
                    return;
            }
            finally
            {
                if (bLockTaken)
                    System.Threading.Monitor.Exit(mSyncLock);
            }

            string path = mLocalFiles.GetPathForFile(mNode.GetNodeId());

            // The write lock (up to 120000 ms, two minutes) keeps readers of the workspace out
            // while the changes tree is replaced; a timeout throws.
            if (!mWkContent.ReaderWriterLock.TryEnterWriteLock(
                    120000))
                throw new System.Exception(
                    "Can't save plastic.changes because the workspace is locked.");

            try
            {
                bLockTaken = false;

                try
                {
                    System.Threading.Monitor.TryEnter(mSyncLock, 120000, ref bLockTaken);

                    if (!bLockTaken)
                        throw new System.Exception(
                            "Can't save plastic.changes because it is locked.");

                    // Parses the file and installs the result as the workspace's changes tree; an
                    // empty file installs null.
                    UpdateChangedTree(
                        mWorkspaceInfo,
                        mWkContent,
                        path,
                        mLocalItemIdSequencer);

                    mChangedTreeState.OnFileReadByPlasticFs();
                }
                finally
                {
                    if (bLockTaken)
                        System.Threading.Monitor.Exit(mSyncLock);
                }

                // Bumped after the instance lock is released but still under the write lock, so
                // read-lock holders cannot see the new tree with the old version.
                mWkContent.IncreaseVersion();
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// All three open kinds share this read-write open of the same backing file.
        /// </summary>
        static System.IO.FileStream OpenFile(Tree.Node node, WorkspaceLocalFiles localFiles)
        {
            return BuildFileStream.Build(
                localFiles.GetPathForFile(node.GetNodeId()), 
                System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite);
        }

        static long WriteChangedTree(string path, TreeChangedNode chgTree)
        {
            // FileMode.Create truncates any earlier content, FileShare.Read lets others read
            // during the write, and 81920 is the buffer size.
            using (System.IO.FileStream fileStream = new System.IO.FileStream(
                path,
                System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.Read, 81920))
            {
                // A null tree is stored as a zero-length file, the same form UpdateChangedTree
                // turns back into null.
                if (chgTree == null)
                {
                    fileStream.SetLength(0);
                    return 0;
                }

                TreeChangedDataStore.SerializeChangedTree(
                    new Codice.CM.Common.Serialization.PlasticBinaryWriter(fileStream),
                    chgTree);
                return fileStream.Length;
            }
        }

        static long UpdateChangedTree(
            WorkspaceInfo wkInfo,
            WorkspaceContent wkContent,
            string chgTreePath,
            LocalItemIdSequencer localItemIdSequencer)
        {
            using (System.IO.FileStream fileStream = new System.IO.FileStream(
                chgTreePath,
                System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Delete, 81920))
            {
                // A zero-length file, whether written for a null tree or created empty by
                // TrySetup, clears the changes tree.
                if (fileStream.Length == 0)
                {
                    wkContent.InitializeChangesTree(null);
                    return 0;
                }

                var reader = new PlasticBinaryReader(fileStream);
                try
                {
                    wkContent.InitializeChangesTree(
                        TreeChangedDataStore.ReadChangedTree(
                            wkInfo,
                            localItemIdSequencer,
                            reader));

                    return fileStream.Length;
                }
                finally
                {
                    // The binary reader is closed in finally; the using block still disposes the
                    // stream.
                    reader.Close();
                }
            }
        }

        readonly WorkspaceInfo mWorkspaceInfo;
        readonly Tree.Node mNode;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly WorkspaceContent mWkContent;
        readonly object mSyncLock = new object();
        readonly TreeState mChangedTreeState = new TreeState();
        readonly LocalItemIdSequencer mLocalItemIdSequencer;
    }
}
