/*
 * Exposes the workspace tree as a read-write virtual file: the in-memory tree and changeset id
 * from WorkspaceContent are serialized into the node's backing file and, after a client edits it,
 * parsed back into WorkspaceContent. A TreeState guarded by mSyncLock decides the direction:
 * Update and ContentChanged only mark state, TrySetup writes the file when the state calls for it,
 * and CloseFile reads it back when the state reports NeedsReadingFromFile. Parsing collects nodes
 * to update and clean up plus a parent lookup, which go to the optional IMarkUpdatedNodesAsDirty
 * callback after the workspace write lock is released. Whenever both locks are held, the workspace
 * reader-writer lock is taken first.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.Common;
using Codice.Utils.Buffers;
using PlasticFs.Writable.Tree;
using PlasticFs.Writable.WkTree;

namespace PlasticFs.Writable.Virtual
{
    internal class PlasticWkTree : IVirtualFile, IVirtualFileLastEdit
    {
        /// <summary>
        /// Adapter handed to the parser so that its deletions by node id remove the matching local
        /// backing files.
        /// </summary>
        class DeleteLocalFile : IDeleteCheckoutLocalData
        {
            internal DeleteLocalFile(WorkspaceLocalFiles localFiles)
            {
                mLocalFiles = localFiles;
            }

            void IDeleteCheckoutLocalData.Delete(uint nodeId)
            {
                mLocalFiles.Delete(nodeId);
            }

            readonly WorkspaceLocalFiles mLocalFiles;
        }

        internal PlasticWkTree(
             Tree.Node node,
             WorkspaceInfo wkInfo,
             WorkspaceContent wkContent,
             WorkspaceLocalFiles localFiles,
             Codice.Utils.Buffers.FlexibleBufferPool bufferPool)
        {
            mNode = node;
            mWorkspaceInfo = wkInfo;
            mWkContent = wkContent;
            mLocalFiles = localFiles;

            // One adapter per instance, reused by every CloseFile parse.
            mDeleteLocalFile = new DeleteLocalFile(localFiles);
            mBufferPool = bufferPool;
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
                // Waits up to one minute and throws on timeout rather than silently skipping the
                // in-memory change mark.
                System.Threading.Monitor.TryEnter(
                    mSyncLock, 60000, ref bLockTaken);

                if (!bLockTaken)
                    throw new System.Exception(
                        "Can't update plastic.wktree because it is locked.");

                mWkTreeState.OnChangedInMemory();
            }
            finally
            {
                if (bLockTaken)
                    System.Threading.Monitor.Exit(mSyncLock);
            }
        }

        /// <summary>
        /// Sets or replaces the callback run after each parse; until it is set, the collected node
        /// lists are not forwarded anywhere.
        /// </summary>
        internal void AddMarkUpdatedNodesAsDirty(
            IMarkUpdatedNodesAsDirty markUpdatedNodesAsDirty)
        {
            mMarkUpdatedNodesAsDirty = markUpdatedNodesAsDirty;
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

                // An up-to-date state returns success under the instance lock alone, without the
                // workspace read lock.
                if (mWkTreeState.CurrentState == TreeState.State.UpToDate)
                    return true;

                // Without read access the tree is never serialized; the only action is creating an
                // empty file while the state says none exists yet.
                if (!GrantedAccess.IsReadAccess(fsRights))
                {
                    // The item was just deleted from the cache, but we still have
                    // the metadata registered in PlasticFs to say that it presists.
                    // Just create the file with length 0 and say it's how it is now.
                    if (mWkTreeState.CurrentState != TreeState.State.FileNotCreated)
                        return true;

                    // Creates or truncates the backing file to zero bytes and closes the handle at
                    // once.
                    System.IO.File.Create(path).Close();
                    // Records length 0 on the node with a write time one second before now.
                    mNode.UpdateWriteLocalInfo(System.DateTime.UtcNow.AddSeconds(-1), 0);
                    mWkTreeState.OnFileCreated();
                    return true;
                }
            }
            finally
            {
                if (bLockTaken)
                    System.Threading.Monitor.Exit(mSyncLock);
            }

            // Read lock first, instance lock second, the same order CloseFile uses with the write
            // lock; a timeout makes setup fail with false.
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

                    // The state is checked again because the instance lock was released before the
                    // read lock was taken.
                    if (!mWkTreeState.NeedsWritingToFile())
                        return true;

                    // Tree and changeset id are both read under the one read lock, so they match
                    // each other.
                    long len = WriteWorkspaceTree(
                        path,
                        mWkContent.GetTree(),
                        mWkContent.GetChangesetId(),
                        mBufferPool);

                    mNode.UpdateWriteLocalInfo(System.DateTime.UtcNow, len);
                    // Marks file and memory as matching only after the node metadata has been
                    // updated.
                    mWkTreeState.OnFileWrittenByPlasticFs();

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
                        "Can't update plastic.wktree because it is locked.");

                // Records a client write; the actual parse waits until CloseFile.
                mWkTreeState.OnFileChangedByClient();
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
            // The client's stream is closed before any parse, so parsing reads the file as last
            // written.
            fileStream.Close();

            bool bLockTaken = false;

            try
            {
                System.Threading.Monitor.TryEnter(mSyncLock, 60000, ref bLockTaken);

                if (!bLockTaken)
                    throw new System.Exception(
                        "Can't get last write time of plastic.wktree because it is locked.");

                // Only the NeedsReadingFromFile state leads to a parse; every other state returns
                // right after closing.
                if (mWkTreeState.CurrentState != TreeState.State.NeedsReadingFromFile)
                    return;
            }
            finally
            {
                if (bLockTaken)
                    System.Threading.Monitor.Exit(mSyncLock);
            }

            string path = mLocalFiles.GetPathForFile(mNode.GetNodeId());

            // Filled by the parser under the write lock and consumed by the dirty-marking callback
            // after the lock is released.
            var nodesToUpdate = new System.Collections.Generic.List<Tree.Node>();
            var nodesToCleanup = new System.Collections.Generic.List<Tree.Node>();
            var parentsCache = new System.Collections.Generic.Dictionary<Tree.Node, Tree.Node>();

            // Two-minute timeouts here, twice those in TrySetup; since CloseFile returns nothing,
            // a lock timeout is reported by throwing.
            if (!mWkContent.ReaderWriterLock.TryEnterWriteLock(
                    120000))
                throw new System.Exception(
                    "Can't save plastic.wktree because the workspace is locked.");

            try
            {
                bLockTaken = false;

                try
                {
                    System.Threading.Monitor.TryEnter(mSyncLock, 120000, ref bLockTaken);

                    if (!bLockTaken)
                        throw new System.Exception(
                            "Can't save plastic.wktree because it is locked.");

                    UpdateWorkspaceContent(
                        mWorkspaceInfo,
                        mWkContent,
                        nodesToUpdate,
                        nodesToCleanup,
                        parentsCache,
                        mDeleteLocalFile,
                        FlexibleBufferPool.Shared,
                        path);

                    mWkTreeState.OnFileReadByPlasticFs();
                }
                finally
                {
                    if (bLockTaken)
                        System.Threading.Monitor.Exit(mSyncLock);
                }

                // Raised after the instance lock is released but before the write lock is, so
                // read-lock holders cannot see the new content with the old version.
                mWkContent.IncreaseVersion();
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitWriteLock();

                // Runs in finally, even when parsing threw, and outside the write lock; the
                // callback receives whatever the parser had collected.
                if (mMarkUpdatedNodesAsDirty != null)
                    mMarkUpdatedNodesAsDirty.Update(
                        nodesToUpdate, nodesToCleanup, parentsCache);
            }
        }

        /// <summary>
        /// Every open kind maps to the same read-write open of the backing file.
        /// </summary>
        static System.IO.FileStream OpenFile(Tree.Node node, WorkspaceLocalFiles localFiles)
        {
            return BuildFileStream.Build(
                localFiles.GetPathForFile(node.GetNodeId()), 
                System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite);
        }

        static void UpdateWorkspaceContent(
            WorkspaceInfo wkInfo,
            WorkspaceContent wkContent,
            System.Collections.Generic.List<Tree.Node> nodesToUpdate,
            System.Collections.Generic.List<Tree.Node> nodesToCleanup,
            System.Collections.Generic.Dictionary<Tree.Node, Tree.Node> parentsCache,
            DeleteLocalFile deleteLocalFile,
            FlexibleBufferPool bufferPool,
            string wkTreePath)
        {
            // Read-only open with FileShare.Read and Delete, so the file can still be read or
            // deleted elsewhere during parsing.
            using (System.IO.FileStream fileStream = new System.IO.FileStream(
                wkTreePath,
                System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Delete))
            {
                int wkTreeLength = (int) fileStream.Length;

                // The requested buffer is the file length capped at the pool's maximum: with a 1
                // MB cap, a 4 KB file asks for 4 KB while any larger file asks for the cap.
                var buffer = bufferPool.TakeBuffer(
                    System.Math.Min(wkTreeLength, bufferPool.MaxBufferSize));

                try
                {
                    UpdateWorkspaceContentFromWorkspaceTree.Update(
                        wkInfo,
                        wkContent,
                        wkTreeLength,
                        fileStream,
                        buffer,
                        nodesToUpdate,
                        nodesToCleanup,
                        parentsCache,
                        deleteLocalFile);
                }
                finally
                {
                    // The buffer goes back to the pool even when the parse throws.
                    bufferPool.ReturnBuffer(buffer);
                }
            }
        }

        static long WriteWorkspaceTree(
            string path,
            Tree.Node tree,
            long csetId,
            FlexibleBufferPool bufferPool)
        {
            using (System.IO.FileStream fileStream = new System.IO.FileStream(
                path, 
                System.IO.FileMode.Create, 
                System.IO.FileAccess.Write, System.IO.FileShare.Read))
            {
                // A null tree leaves the freshly truncated file empty and returns its length, 0.
                if (tree == null)
                    return fileStream.Length;

                // The configuration picks the format on every write: the legacy serializer takes
                // no pooled buffer, the other borrows one of the pool's maximum size.
                if (!ClientConfig.Get().IsNewWorkspaceTreeFormatEnabled())
                {
                    SerializeWorkspaceContentAsWorkspaceTree.Legacy.Serialize(
                        tree, csetId, fileStream);
                    return fileStream.Length;
                }

                var buffer = bufferPool.TakeBuffer(
                    bufferPool.MaxBufferSize);

                try
                {
                    SerializeWorkspaceContentAsWorkspaceTree.Serialize(
                        tree, csetId, fileStream, buffer);
                }
                finally
                {
                    bufferPool.ReturnBuffer(buffer);
                }

                // TrySetup records this length on the node.
                return fileStream.Length;
            }
        }

        readonly WorkspaceInfo mWorkspaceInfo;
        readonly Tree.Node mNode;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly WorkspaceContent mWkContent;
        readonly DeleteLocalFile mDeleteLocalFile;
        /// <summary>
        /// Not readonly: it is set after construction by AddMarkUpdatedNodesAsDirty and can stay
        /// null.
        /// </summary>
        IMarkUpdatedNodesAsDirty mMarkUpdatedNodesAsDirty;
        readonly FlexibleBufferPool mBufferPool;
        readonly object mSyncLock = new object();
        /// <summary>
        /// Tracks whether the file or memory holds the newer tree; read and changed only under
        /// mSyncLock.
        /// </summary>
        readonly TreeState mWkTreeState = new TreeState();
    }
}
