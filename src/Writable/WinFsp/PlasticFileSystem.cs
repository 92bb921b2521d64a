/*
 * Serves a mounted workspace volume through WinFsp. Each callback resolves its path against the
 * workspace tree under the read lock, while create, delete and rename run under the write lock,
 * taken with a 60-second timeout and reported as a sharing violation when it times out. An open
 * handle is a FileContext, passed back as both file node and descriptor. Its kind decides whether
 * the handle may write and who closes its stream. Content streams open lazily, and writes mark the
 * node so that Cleanup bumps the workspace version. Init builds the dirty-marking parts, Mounted
 * starts the local service and .virtual, and Unmounted stops them again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using Fsp;
using Fsp.Interop;

using PlasticFs.AlnoVex;
using PlasticFs.AlnoVex.Logging;
using PlasticFs.AlnoVex.Shared;

using PlasticFs.Writable.BranchExpansion;
using PlasticFs.Writable.Dynamic;
using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;
using PlasticFs.Writable.Virtual;
using PlasticFs.Writable.WkTree;

using FspFileInfo = Fsp.Interop.FileInfo;

namespace PlasticFs.Writable.WinFsp
{
    /// <summary>
    /// The mounted workspace as WinFsp calls it. Paths come rooted at the volume ("\src\a.cs").
    /// Each callback finds its node in the workspace tree and hands the work to the classes that
    /// know it: OpenNodeFileStream for content, ApplyNodeOperation for changes (under the
    /// workspace write lock), the virtual files of .plastic and the dynamic @hist, @info,
    /// @annotate and #spec files.
    /// </summary>
    internal class PlasticFileSystem : FileSystemBase,
        PlasticSelector.INotifySelectorChanged, ISymlinkFileSystem
    {
        /// <summary>
        /// Only stores collaborators and builds the helpers that share them. The dirty marker is
        /// made in Init and the local service in Mounted, so those fields stay null until then.
        /// </summary>
        internal PlasticFileSystem(
            WorkspaceInfo wkInfo,
            WorkspaceContent workspaceContent,
            PlasticAPI plasticApi,
            WorkspaceLocalFiles localFiles,
            VirtualFiles virtualFiles,
            PlasticWkTree wkTree,
            PlasticWkChangesTree wkChangesTree,
            PlasticSelector plasticSelector,
            PlasticSetSelectorProgress setSelectorProgress,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordItemAccess,
            FlexibleBufferPool bufferPool,
            short downloadThreadsCount,
            int unityDebugPrintLevel,
            IFindFileSystem findFileSystem,
            IShowNotification showNotification,
            CancellationTokenSource updateTasksToken)
        {
            mWkInfo = wkInfo;
            mWkContent = workspaceContent;
            mPlasticApi = plasticApi;
            mLocalFiles = localFiles;
            mVirtualFiles = virtualFiles;
            mWkTree = wkTree;
            mWkChangesTree = wkChangesTree;
            mSetSelectorProgress = setSelectorProgress;
            mFileCache = fileCache;
            mFileDownloader = fileDownloader;
            mFsRequestStats = fsRequestStats;
            mRecordItemAccess = recordItemAccess;
            mBufferPool = bufferPool;
            mDownloadThreadsCount = downloadThreadsCount;
            mUnityDebugPrintLevel = unityDebugPrintLevel;
            mFindFileSystem = findFileSystem;
            mShowNotification = showNotification;
            mUpdateTasksToken = updateTasksToken;

            // One ChangesTreeOperations over the workspace content is shared by the branch solver
            // and by every node operation below.
            mChangesTreeOperations = new ChangesTreeOperations(workspaceContent);
            mSolveWorkingBranch = new SolveWorkingBranch(plasticSelector, mChangesTreeOperations);
            mSaveControlledContentAsPrivate = new SaveControlledContentAsPrivate(
                fileCache, fileDownloader, localFiles, fsRequestStats, recordItemAccess,
                showNotification);
            mLastCreatedFiles = new LastCreatedFiles(fileCache, localFiles, bufferPool);
        }

        internal WorkspaceInfo WorkspaceInfo { get { return mWkInfo; } }

        /// <summary>
        /// Called by the host once the volume is mounted.
        /// </summary>
        internal void StartDownloader()
        {
            mFileDownloader.Start();
        }

        /// <summary>
        /// Called by the host once the volume is unmounted: stops the predicted downloads and
        /// cancels the update tasks (initial prefetch) that were started for this workspace.
        /// </summary>
        internal void StopDownloadsAndUpdates()
        {
            // This token also reaches the downloaders that PrefetchPathsAsync builds, so
            // cancelling it stops those prefetches too.
            mUpdateTasksToken.Cancel();
            mFileDownloader.Stop();
        }

        public override int Init(object host)
        {
            FileSystemHost fileSystemHost = (FileSystemHost)host;
            // The sector equals the 4096-byte allocation unit that BuildFileInfo rounds to, with
            // one sector per unit.
            fileSystemHost.SectorSize = ALLOCATION_UNIT;
            fileSystemHost.SectorsPerAllocationUnit = 1;
            fileSystemHost.MaxComponentLength = 255;
            // WinFsp may keep file info for 1000 ms, so answers about attributes and sizes can
            // come from that cache for up to a second.
            fileSystemHost.FileInfoTimeout = 1000;
            // Lookups ignore case but names keep it, matching ListDirectory's ignore-case sort and
            // the case-only rename handled in Rename.
            fileSystemHost.CaseSensitiveSearch = false;
            fileSystemHost.CasePreservedNames = true;
            fileSystemHost.UnicodeOnDisk = true;
            fileSystemHost.PersistentAcls = true;
            fileSystemHost.ReparsePoints = true;
            fileSystemHost.ReparsePointsAccessCheck = false;
            // Cleanup here only acts on a delete or on a modified handle, and this setting limits
            // its calls to such handles.
            fileSystemHost.PostCleanupWhenModifiedOnly = true;
            fileSystemHost.VolumeCreationTime = (ulong)DateTime.Now.ToFileTimeUtc();
            // Taken from the hash code of the workspace id, cast to uint.
            fileSystemHost.VolumeSerialNumber = (uint)mWkInfo.Id.GetHashCode();
            fileSystemHost.FileSystemName = FILE_SYSTEM_NAME;

            // The notifications go through the host, so the parts that send them are built here.
            NotifyEventsWinFsp notifyEvents = new NotifyEventsWinFsp(fileSystemHost);
            mMarkFilesAsDirty = new MarkWorkspaceFilesAsDirty(
                new MarkFilesAsDirtyOperations(notifyEvents));
            // The workspace tree file gets its own dirty marker, which sends through the same
            // notifications.
            mWkTree.AddMarkUpdatedNodesAsDirty(new MarkUpdatedNodesAsDirty(notifyEvents));

            return NtStatus.STATUS_SUCCESS;
        }

        public override int Mounted(object host)
        {
            // A workspace lock left by an operation still running is honoured after a remount.
            Node lockNode = FindNode(CombineWinFspPath.Combine(CombineWinFspPath.Combine(
                ROOT_PATH, ClientConfig.Get().GetWkConfigDir()), WORKSPACE_LOCK_FILE));

            // With no lock file present, the pid keeps its initial WorkspaceLock.None.
            if (lockNode != null)
                mWorkspaceLockPid = ReadWorkspaceLockPid(lockNode);

            // The local service of the editor integrations, which find its port in .virtual.
            BufferBlock<NewTransactionRequest> transactions = new BufferBlock<NewTransactionRequest>();
            // The server puts incoming requests in the buffer block, and the bindings consume them
            // on a long-running task until mServiceToken is cancelled in Unmounted.
            ILogger serviceLog = new LogWrapperLogger();
            mServiceToken = new CancellationTokenSource();
            mServiceBindings = new ServiceAPIBindings(
                serviceLog, this, mWkInfo.ClientPath.TrimEnd(Path.DirectorySeparatorChar));
            mServiceServer = new TransactionServer(
                serviceLog, HandshakeCodes.kVirtualHandshakeName, transactions);
            mServiceRun = Task.Factory.StartNew(
                () => mServiceBindings.Run(transactions, serviceLog, mServiceToken.Token),
                TaskCreationOptions.LongRunning);
            // The .virtual file carries the port the server listens on, so it is built only after
            // the server exists. Until this line, IsDotVirtual returns false.
            mDotVirtual = DotVirtual.Build(mServiceServer.Port, mUnityDebugPrintLevel, mLocalFiles);

            mLog.InfoFormat("Workspace '{0}' mounted on '{1}'", mWkInfo.Name, mWkInfo.ClientPath);
            return NtStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// Teardown runs in this order: the .virtual file is deleted, the server is disposed, the
        /// token ends the bindings loop, Wait blocks until that task returns, and only then are the
        /// bindings disposed.
        /// </summary>
        public override void Unmounted(object host)
        {
            mDotVirtual.Delete();
            mServiceServer.Dispose();
            mServiceToken.Cancel();
            mServiceRun.Wait();
            mServiceBindings.Dispose();

            mLog.InfoFormat("Workspace '{0}' unmounted", mWkInfo.Name);
        }

        /// <summary>
        /// Any exception escaping a callback is logged, with its stack at debug level, and reported
        /// as STATUS_UNEXPECTED_IO_ERROR.
        /// </summary>
        public override int ExceptionHandler(Exception ex)
        {
            mLog.ErrorFormat("Unexpected error: {0}", ex.Message);
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            return NtStatus.STATUS_UNEXPECTED_IO_ERROR;
        }

        public override int GetVolumeInfo(out VolumeInfo volumeInfo)
        {
            // If the drive cannot be read, both sizes stay 0 and only the label is set.
            volumeInfo = default(VolumeInfo);

            // The volume reports the disk that holds the shared cache, where its content lives.
            try
            {
                // The drive is found from the root of the full cache path. For example, a cache
                // folder on D: makes the volume report D:'s total and free space.
                DriveInfo drive = new DriveInfo(
                    Path.GetPathRoot(Path.GetFullPath(mFileCache.BasePath)));
                volumeInfo.TotalSize = (ulong)drive.TotalSize;
                volumeInfo.FreeSize = (ulong)drive.AvailableFreeSpace;
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Could not read the cache disk sizes: {0}", ex.Message);
            }

            volumeInfo.SetVolumeLabel(mWkInfo.Name);
            return NtStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// Answers the attributes-and-security probe for a name. Its checks follow the same order
        /// as TryOpenContext: tree node, .virtual, history directory, then the read-only dynamic
        /// files. A path crossing a symlink returns STATUS_REPARSE before anything else is checked.
        /// </summary>
        public override int GetSecurityByName(
            string fileName, out uint fileAttributes, ref byte[] securityDescriptor)
        {
            fileAttributes = 0;

            Node root;
            bool mustReparse;
            Node node = FindNode(fileName, out root, out mustReparse);

            if (mustReparse)
                return NtStatus.STATUS_REPARSE;

            if (node != null)
                fileAttributes = node.GetFileInfo().FileAttributes;
            else if (IsDotVirtual(fileName))
                fileAttributes = mDotVirtual.Node.GetFileInfo().FileAttributes;
            else if (History.IsHistoryDirectory(root, fileName))
                fileAttributes = (uint)FileAttributes.Directory;
            else if (History.IsHistoryFile(root, fileName) ||
                     InfoFiles.IsInfoFile(root, fileName) ||
                     AnnotateFiles.IsAnnotateFile(root, fileName) ||
                     SpecNode.IsSpecFile(root, fileName, mPlasticApi))
                fileAttributes = (uint)FileAttributes.ReadOnly;
            else
                return NtStatus.STATUS_OBJECT_NAME_NOT_FOUND;

            // Every item gets the same descriptor, built afresh on each call.
            securityDescriptor = BuildSecurityDescriptor();
            return NtStatus.STATUS_SUCCESS;
        }

        public override int GetSecurity(
            object fileNode, object fileDesc, ref byte[] securityDescriptor)
        {
            securityDescriptor = BuildSecurityDescriptor();
            return NtStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// Items carry no security of their own, so a change of it is accepted and dropped.
        /// </summary>
        public override int SetSecurity(
            object fileNode, object fileDesc, AccessControlSections sections,
            byte[] securityDescriptor)
        {
            return NtStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// Opening only resolves the path to a FileContext; content is attached afterwards when the
        /// rights need it. The elapsed milliseconds go to the request stats on every outcome, and
        /// the TickCount difference stays correct across wraparound because int subtraction wraps.
        /// </summary>
        public override int Open(
            string fileName, uint createOptions, uint grantedAccess,
            out object fileNode, out object fileDesc, out FspFileInfo fileInfo,
            out string normalizedName)
        {
            int beginTick = Environment.TickCount;

            fileNode = null;
            fileDesc = null;
            fileInfo = default(FspFileInfo);
            normalizedName = null;

            try
            {
                FileSystemRights rights = GrantedAccess.GetFileSystemRights(grantedAccess);

                FileContext context;
                int result = TryOpenContext(fileName, rights, out context);

                if (result != NtStatus.STATUS_SUCCESS)
                    return result;

                // The content is fetched (and a controlled file checked out for writing) only when
                // the handle reads or writes data; attribute-only opens never download. A spec
                // file comes with its stream.
                if (context.Stream == null && !context.Node.IsDirectory() &&
                    GrantedAccess.IsFileContentNeeded(rights))
                {
                    result = OpenStream(
                        context, GrantedAccess.IsWriteContentAllowed(rights));

                    if (result != NtStatus.STATUS_SUCCESS)
                    {
                        // A failed content open releases the context first, so any virtual or
                        // dynamic file it set up is closed again before the error returns.
                        ReleaseContext(context);
                        return result;
                    }
                }

                // The same context serves as both file node and file descriptor, and the callbacks
                // below cast fileNode back to it.
                fileNode = context;
                fileDesc = context;
                fileInfo = BuildFileInfo(context.Node);
                return NtStatus.STATUS_SUCCESS;
            }
            finally
            {
                mFsRequestStats.Add(
                    PlasticFsMethods.Open, Environment.TickCount - beginTick, DateTime.Now);
            }
        }

        /// <summary>
        /// Creates a private node under the write lock. For a file, it also creates an empty local
        /// file named by the new node id and returns it already open, so the first write needs no
        /// further open. A directory gets neither.
        /// </summary>
        public override int Create(
            string fileName, uint createOptions, uint grantedAccess,
            uint fileAttributes, byte[] securityDescriptor, ulong allocationSize,
            out object fileNode, out object fileDesc, out FspFileInfo fileInfo,
            out string normalizedName)
        {
            int beginTick = Environment.TickCount;

            fileNode = null;
            fileDesc = null;
            fileInfo = default(FspFileInfo);
            normalizedName = null;

            try
            {
                string parentPath = GetParentWinFspPath.Get(fileName);
                string name = GetNameFromWinFspPath.Get(fileName);

                // A name whose parent cannot be derived is refused as a collision before any lock
                // is taken.
                if (parentPath == null)
                    return NtStatus.STATUS_OBJECT_NAME_COLLISION;

                bool bIsDirectory = (createOptions & FILE_DIRECTORY_FILE) != 0;

                // On timeout nothing is locked, so the method returns before entering the try
                // whose finally releases the write lock.
                if (!TryEnterWriteLock("create", fileName))
                    return NtStatus.STATUS_SHARING_VIOLATION;

                Node node;
                FileStream stream = null;

                try
                {
                    Node root = mWkContent.GetTree();

                    bool mustReparse;
                    // The parent is looked up after the write lock is taken, so no other tree
                    // change can come between this lookup and the new child.
                    Node parent = WalkTree.Find(root, parentPath, out mustReparse);

                    if (mustReparse)
                        return NtStatus.STATUS_REPARSE;

                    if (parent == null || !parent.IsDirectory())
                        return NtStatus.STATUS_OBJECT_PATH_NOT_FOUND;

                    // An existing child of that name makes the create fail; nothing is replaced.
                    if (parent.GetChildByName(name) != null)
                        return NtStatus.STATUS_OBJECT_NAME_COLLISION;

                    node = parent.CreateChild(name);

                    if (bIsDirectory)
                    {
                        node.InitPrivate(DateTime.Now, FileAttributes.Directory);
                    }
                    else
                    {
                        // The given attributes lose the directory bit and fall back to Normal when
                        // nothing is left; see GetNewFileAttributes.
                        node.InitPrivate(DateTime.Now, GetNewFileAttributes(fileAttributes));

                        // FileMode.Create empties any existing file at the path kept for this node
                        // id.
                        stream = BuildFileStream.Build(
                            mLocalFiles.GetPathForFile(node.GetNodeId()),
                            FileMode.Create, FileAccess.ReadWrite);

                        // A file created where a controlled file was just deleted or moved away
                        // may continue that item as an edit.
                        if (!ApplyNodeOperation.TryHandleReusedPathOnFileCreation(
                                root, fileName, parentPath, name, parent, node,
                                mLocalFiles, mWkInfo, mSolveWorkingBranch, mLockItem,
                                mSaveControlledContentAsPrivate, mChangesTreeOperations,
                                mSpecialEditCandidates, mWorkspaceLockPid,
                                GetOperationProcessId(), mWkTree, mWkChangesTree,
                                mShowNotification))
                        {
                            // On refusal the new local file is closed and removed before access
                            // denied is returned, and the version is not increased.
                            stream.Close();
                            mLocalFiles.Delete(node.GetNodeId());
                            return NtStatus.STATUS_ACCESS_DENIED;
                        }

                        // Only files are recorded in mLastCreatedFiles, the same object the delete
                        // and rename operations receive.
                        mLastCreatedFiles.RegisterCreatedFile(node, fileName);
                    }

                    // The version is bumped while the write lock is still held, together with the
                    // tree change.
                    mWkContent.IncreaseVersion();
                }
                finally
                {
                    mWkContent.ReaderWriterLock.ExitWriteLock();
                }

                // The context is built after the lock is released. It reuses the stream opened
                // above, which is null for a directory.
                FileContext context = new FileContext(
                    node, fileName, FileContext.Kind.Tree,
                    GrantedAccess.GetFileSystemRights(grantedAccess));
                context.Stream = stream;

                fileNode = context;
                fileDesc = context;
                fileInfo = BuildFileInfo(node);
                return NtStatus.STATUS_SUCCESS;
            }
            finally
            {
                mFsRequestStats.Add(
                    PlasticFsMethods.Create, Environment.TickCount - beginTick, DateTime.Now);
            }
        }

        /// <summary>
        /// Truncates an open file: only tree and virtual handles may do this. The stream from
        /// ForReset becomes the handle's stream, is cut to length 0, and the node is marked written
        /// with size 0, so a tree handle's Cleanup later bumps the version.
        /// </summary>
        public override int Overwrite(
            object fileNode, object fileDesc, uint fileAttributes,
            bool replaceFileAttributes, ulong allocationSize, out FspFileInfo fileInfo)
        {
            FileContext context = (FileContext)fileNode;
            fileInfo = default(FspFileInfo);

            if (!IsWritableKind(context))
                return NtStatus.STATUS_ACCESS_DENIED;

            // ForReset checks a controlled file out (taking the workspace write lock itself) and
            // opens its local content without copying the revision it is about to replace.
            FileStream stream = OpenNodeFileStream.ForReset(
                context.Path, context.Node, mVirtualFiles, mLocalFiles, mWkInfo, mWkContent,
                mSolveWorkingBranch, mLockItem, mChangesTreeOperations,
                mWorkspaceLockPid, GetOperationProcessId(),
                mWkTree, mWkChangesTree, mShowNotification);

            if (stream == null)
                return NtStatus.STATUS_ACCESS_DENIED;

            lock (context)
            {
                // If ForReset returned the handle's current stream, it is kept; any other stream
                // the handle held is closed.
                if (context.Stream != null && context.Stream != stream)
                    context.Stream.Close();

                context.Stream = stream;
                stream.SetLength(0);
                MarkAsWritten(context, 0);
            }

            fileInfo = BuildFileInfo(context.Node);
            return NtStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// Called when a handle is closed, before Close. A delete disposition goes to Delete with
        /// the path WinFsp passes, or with the context's path (kept current by Rename) when that is
        /// null.
        /// </summary>
        public override void Cleanup(
            object fileNode, object fileDesc, string fileName, uint flags)
        {
            int beginTick = Environment.TickCount;

            try
            {
                FileContext context = (FileContext)fileNode;

                if ((flags & CleanupDelete) != 0)
                {
                    Delete(context, fileName ?? context.Path);
                    return;
                }

                // Virtual and dynamic kinds never bump the version here, even after being written.
                if (!context.IsModified || context.NodeKind != FileContext.Kind.Tree)
                    return;

                // The new size and time live in the node, so the workspace content must be saved.
                mWkContent.IncreaseVersion();

                // A write to the lock file refreshes the stored pid. The stream is closed first,
                // then the pid is read back from the local file with File.ReadAllText.
                if (IsWorkspaceLockFile.Check(context.Node.Name))
                {
                    CloseStream(context);
                    mWorkspaceLockPid = ReadWorkspaceLockPid(context.Node);
                }
            }
            finally
            {
                mFsRequestStats.Add(
                    PlasticFsMethods.Cleanup, Environment.TickCount - beginTick, DateTime.Now);
            }
        }

        public override void Close(object fileNode, object fileDesc)
        {
            int beginTick = Environment.TickCount;

            try
            {
                // A failure while releasing is logged and swallowed rather than returned to
                // WinFsp.
                ReleaseContext((FileContext)fileNode);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error closing '{0}': {1}",
                    ((FileContext)fileNode).Path, ex.Message);
            }
            finally
            {
                mFsRequestStats.Add(
                    PlasticFsMethods.Close, Environment.TickCount - beginTick, DateTime.Now);
            }
        }

        public override int Read(
            object fileNode, object fileDesc, IntPtr buffer, ulong offset, uint length,
            out uint bytesTransferred)
        {
            int beginTick = Environment.TickCount;
            bytesTransferred = 0;

            try
            {
                FileContext context = (FileContext)fileNode;

                // A handle opened without content rights gets its read stream on the first read.
                if (context.Stream == null)
                {
                    int result = OpenStream(context, false);

                    if (result != NtStatus.STATUS_SUCCESS)
                        return result;
                }

                // The handle lock keeps Position and Read together. Read, Write, SetFileSize and
                // ReleaseContext all take this same lock around the stream.
                lock (context)
                {
                    FileStream stream = context.Stream;

                    // A read starting at or past the end gives STATUS_END_OF_FILE with zero bytes.
                    // A read starting inside the file but running past its end returns the bytes
                    // up to the end with success.
                    if (offset >= (ulong)stream.Length)
                        return NtStatus.STATUS_END_OF_FILE;

                    stream.Position = (long)offset;

                    // The pool buffer is at most MaxBufferSize, so a large read is copied in
                    // rounds. For example, a 1 MiB read with a 256 KiB maximum takes four rounds.
                    byte[] data = mBufferPool.TakeBuffer(
                        (int)Math.Min(length, (uint)mBufferPool.MaxBufferSize));

                    try
                    {
                        // The loop also stops when Read returns 0 at end of file, leaving
                        // bytesTransferred below length.
                        while (bytesTransferred < length)
                        {
                            int read = stream.Read(data, 0,
                                (int)Math.Min(length - bytesTransferred, (uint)data.Length));

                            if (read <= 0)
                                break;

                            Marshal.Copy(data, 0,
                                IntPtr.Add(buffer, (int)bytesTransferred), read);
                            bytesTransferred += (uint)read;
                        }
                    }
                    finally
                    {
                        mBufferPool.ReturnBuffer(data);
                    }
                }

                return NtStatus.STATUS_SUCCESS;
            }
            finally
            {
                mFsRequestStats.Add(
                    PlasticFsMethods.Read, Environment.TickCount - beginTick, DateTime.Now);
            }
        }

        /// <summary>
        /// A writable stream is obtained first, which may check a controlled file out through
        /// OpenNodeFileStream.ForWriting.
        /// </summary>
        public override int Write(
            object fileNode, object fileDesc, IntPtr buffer, ulong offset, uint length,
            bool writeToEndOfFile, bool constrainedIo,
            out uint bytesTransferred, out FspFileInfo fileInfo)
        {
            int beginTick = Environment.TickCount;
            bytesTransferred = 0;
            fileInfo = default(FspFileInfo);

            try
            {
                FileContext context = (FileContext)fileNode;

                int result = EnsureWritableStream(context);

                if (result != NtStatus.STATUS_SUCCESS)
                    return result;

                lock (context)
                {
                    FileStream stream = context.Stream;

                    // An append goes at the current end, whatever offset WinFsp passed.
                    if (writeToEndOfFile)
                        offset = (ulong)stream.Length;

                    // Constrained (paging) writes never extend the file.
                    if (constrainedIo)
                    {
                        // For example, on a 100-byte file, offset 80 with length 50 writes 20
                        // bytes, and offset 120 writes none.
                        if (offset >= (ulong)stream.Length)
                            length = 0;
                        else if (offset + length > (ulong)stream.Length)
                            length = (uint)((ulong)stream.Length - offset);
                    }

                    stream.Position = (long)offset;

                    // At least one byte is taken from the pool, even when length is 0.
                    byte[] data = mBufferPool.TakeBuffer(
                        (int)Math.Min(Math.Max(length, 1u), (uint)mBufferPool.MaxBufferSize));

                    try
                    {
                        while (bytesTransferred < length)
                        {
                            int count = (int)Math.Min(
                                length - bytesTransferred, (uint)data.Length);

                            Marshal.Copy(
                                IntPtr.Add(buffer, (int)bytesTransferred), data, 0, count);
                            stream.Write(data, 0, count);
                            bytesTransferred += (uint)count;
                        }
                    }
                    finally
                    {
                        mBufferPool.ReturnBuffer(data);
                    }

                    // Each write is flushed before the call returns. The node then takes the
                    // stream's length and the current UTC time.
                    stream.Flush();
                    MarkAsWritten(context, stream.Length);
                }

                fileInfo = BuildFileInfo(context.Node);
                return NtStatus.STATUS_SUCCESS;
            }
            finally
            {
                mFsRequestStats.Add(
                    PlasticFsMethods.Write, Environment.TickCount - beginTick, DateTime.Now);
            }
        }

        public override int Flush(object fileNode, object fileDesc, out FspFileInfo fileInfo)
        {
            fileInfo = default(FspFileInfo);

            // A null node flushes the whole volume: every write already reached its local file.
            FileContext context = fileNode as FileContext;

            if (context == null)
                return NtStatus.STATUS_SUCCESS;

            lock (context)
            {
                // Read-only streams are skipped, and a handle without a stream has nothing to
                // flush.
                if (context.Stream != null && context.Stream.CanWrite)
                    context.Stream.Flush();
            }

            fileInfo = BuildFileInfo(context.Node);
            return NtStatus.STATUS_SUCCESS;
        }

        public override int GetFileInfo(object fileNode, object fileDesc, out FspFileInfo fileInfo)
        {
            fileInfo = BuildFileInfo(((FileContext)fileNode).Node);
            return NtStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// Only the last write time of local content (private or checked out) is kept; a
        /// controlled file that is not checked out keeps its revision's times.
        /// </summary>
        public override int SetBasicInfo(
            object fileNode, object fileDesc, uint fileAttributes,
            ulong creationTime, ulong lastAccessTime, ulong lastWriteTime, ulong changeTime,
            out FspFileInfo fileInfo)
        {
            Node node = ((FileContext)fileNode).Node;

            // A lastWriteTime of 0 asks for no change. The FILETIME is converted to UTC and stored
            // with the node's current size. Attributes and the other times are ignored.
            if (lastWriteTime != 0 && !node.IsDirectory() &&
                !Node.IsControlledAndReadOnly(node.ControlledInfo))
            {
                node.UpdateWriteLocalInfo(
                    DateTime.FromFileTimeUtc((long)lastWriteTime),
                    (long)node.GetFileInfo().FileSize);
                mWkContent.IncreaseVersion();
            }

            fileInfo = BuildFileInfo(node);
            return NtStatus.STATUS_SUCCESS;
        }

        public override int SetFileSize(
            object fileNode, object fileDesc, ulong newSize, bool setAllocationSize,
            out FspFileInfo fileInfo)
        {
            FileContext context = (FileContext)fileNode;
            fileInfo = default(FspFileInfo);

            // A new allocation size changes the content only when it is below the file size.
            if (!setAllocationSize || newSize < context.Node.GetFileInfo().FileSize)
            {
                // For example, on a 10-byte file, an allocation size of 4096 changes nothing,
                // while 4 truncates the file to 4 bytes. A plain file size of 4096 extends it.
                int result = EnsureWritableStream(context);

                if (result != NtStatus.STATUS_SUCCESS)
                    return result;

                lock (context)
                {
                    context.Stream.SetLength((long)newSize);
                    MarkAsWritten(context, (long)newSize);
                }
            }

            fileInfo = BuildFileInfo(context.Node);
            return NtStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// Only decides whether the delete may happen; the node is removed later, when Cleanup sees
        /// the delete flag and calls Delete.
        /// </summary>
        public override int CanDelete(object fileNode, object fileDesc, string fileName)
        {
            FileContext context = (FileContext)fileNode;
            Node node = context.Node;

            // Dynamic, virtual and .virtual handles, and the config folder itself, are refused
            // outright.
            if (context.NodeKind != FileContext.Kind.Tree || IsConfigDir(node))
                return NtStatus.STATUS_ACCESS_DENIED;

            // Private items need no check beyond the empty-directory test below.
            if (node.IsControlled())
            {
                if (!TryEnterWriteLock("delete", fileName))
                    return NtStatus.STATUS_SHARING_VIOLATION;

                bool bCanDelete;

                try
                {
                    Node root = mWkContent.GetTree();

                    // The checks come before the emptiness test so an xlink is registered as
                    // pending to delete and its content can then go without further checks.
                    bCanDelete = node.IsDirectory() ?
                        ApplyNodeOperation.CanDeleteControlledDir(
                            root, node, fileName, mLocalFiles, mWkInfo.Name,
                            mSolveWorkingBranch, mChangesTreeOperations,
                            mXlinksPendingToDelete, mWorkspaceLockPid,
                            GetOperationProcessId(), mShowNotification) :
                        ApplyNodeOperation.CanDeleteControlledFile(
                            root, node, fileName, mLocalFiles, mWkInfo,
                            mSolveWorkingBranch, mSaveControlledContentAsPrivate,
                            mChangesTreeOperations, mLastCreatedFiles,
                            mXlinksPendingToDelete, mWorkspaceLockPid,
                            GetOperationProcessId(), mWkTree, mWkChangesTree,
                            mShowNotification);
                }
                finally
                {
                    mWkContent.ReaderWriterLock.ExitWriteLock();
                }

                // The write lock is already released when the refusal returns.
                if (!bCanDelete)
                    return NtStatus.STATUS_ACCESS_DENIED;
            }

            // Emptiness is tested after the write lock has been released.
            if (node.IsDirectory() && node.GetChildrenCount() > 0)
                return NtStatus.STATUS_DIRECTORY_NOT_EMPTY;

            return NtStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// The whole rename runs under the write lock. Both parents are resolved from the current
        /// tree, and the move goes to ApplyNodeOperation, using the override variant when an
        /// existing file is to be replaced.
        /// </summary>
        public override int Rename(
            object fileNode, object fileDesc, string fileName, string newFileName,
            bool replaceIfExists)
        {
            FileContext context = (FileContext)fileNode;
            Node node = context.Node;

            if (context.NodeKind != FileContext.Kind.Tree || IsConfigDir(node))
                return NtStatus.STATUS_ACCESS_DENIED;

            if (!TryEnterWriteLock("rename", fileName))
                return NtStatus.STATUS_SHARING_VIOLATION;

            try
            {
                Node root = mWkContent.GetTree();

                Node srcParent = WalkTree.Find(root, GetParentWinFspPath.Get(fileName));
                Node dstParent = WalkTree.Find(root, GetParentWinFspPath.Get(newFileName));

                if (srcParent == null || dstParent == null || !dstParent.IsDirectory())
                    return NtStatus.STATUS_OBJECT_PATH_NOT_FOUND;

                string dstName = GetNameFromWinFspPath.Get(newFileName);
                Node dstNode = dstParent.GetChildByName(dstName);

                bool bRenamed;

                // A case-only rename finds the node itself at the destination.
                if (dstNode != null && dstNode != node)
                {
                    if (!replaceIfExists)
                        return NtStatus.STATUS_OBJECT_NAME_COLLISION;

                    // Only a plain file can be replaced. A directory or a virtual file at the
                    // destination refuses the rename, even with replaceIfExists.
                    if (dstNode.IsDirectory() || mVirtualFiles.Contains(dstNode.GetNodeId()))
                        return NtStatus.STATUS_ACCESS_DENIED;

                    bRenamed = ApplyNodeOperation.TryRenameWithOverride(
                        root, node, dstNode, srcParent, dstParent,
                        fileName, newFileName, dstName,
                        mLocalFiles, mWkInfo, mSolveWorkingBranch, mLockItem, mUnlockItem,
                        mSaveControlledContentAsPrivate, mChangesTreeOperations,
                        mSpecialEditCandidates, mLastCreatedFiles,
                        mWorkspaceLockPid, GetOperationProcessId(),
                        mWkTree, mWkChangesTree, mMarkFilesAsDirty,
                        mWkChangesTree.GetLocalItemIdSequencer(), mShowNotification);
                }
                else
                {
                    bRenamed = ApplyNodeOperation.TryRename(
                        root, node, srcParent, dstParent, fileName, newFileName,
                        mLocalFiles, mWkInfo, mSolveWorkingBranch, mLockItem,
                        mSaveControlledContentAsPrivate, mChangesTreeOperations,
                        mSpecialEditCandidates, mWorkspaceLockPid, GetOperationProcessId(),
                        mWkTree, mWkChangesTree, mMarkFilesAsDirty,
                        mWkChangesTree.GetLocalItemIdSequencer(), mShowNotification);
                }

                if (!bRenamed)
                    return NtStatus.STATUS_ACCESS_DENIED;

                // The handle keeps the new path for a later Cleanup delete or stream open.
                context.Path = newFileName;
                mWkContent.IncreaseVersion();
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitWriteLock();
            }

            // An operation may write its lock under another name and rename it into place.
            if (IsWorkspaceLockFile.Check(GetNameFromWinFspPath.Get(newFileName)))
                mWorkspaceLockPid = ReadWorkspaceLockPid(node);
            else if (IsWorkspaceLockFile.Check(GetNameFromWinFspPath.Get(fileName)))
                mWorkspaceLockPid = WorkspaceLock.None;

            return NtStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// The context reference lives across calls for one listing. The first call builds the
        /// whole listing after marker and stores its enumerator, and later calls only advance it,
        /// so changes made meanwhile show up only in the next listing.
        /// </summary>
        public override bool ReadDirectoryEntry(
            object fileNode, object fileDesc, string pattern, string marker,
            ref object context, out string fileName, out FspFileInfo fileInfo)
        {
            IEnumerator<KeyValuePair<string, FspFileInfo>> entries =
                (IEnumerator<KeyValuePair<string, FspFileInfo>>)context;

            if (entries == null)
            {
                entries = ListDirectory((FileContext)fileNode, marker).GetEnumerator();
                context = entries;
            }

            if (!entries.MoveNext())
            {
                fileName = null;
                fileInfo = default(FspFileInfo);
                // Returning false ends the listing.
                return false;
            }

            fileName = entries.Current.Key;
            fileInfo = entries.Current.Value;
            return true;
        }

        /// <summary>
        /// Resolves by path with no open handle, and the same path is used to read the link target.
        /// </summary>
        public override int GetReparsePointByName(
            string fileName, bool isDirectory, ref byte[] reparseData)
        {
            Node node = FindNode(fileName);

            if (node == null)
                return NtStatus.STATUS_OBJECT_NAME_NOT_FOUND;

            return GetReparsePoint(node, fileName, ref reparseData);
        }

        public override int GetReparsePoint(
            object fileNode, object fileDesc, ref byte[] reparseData)
        {
            FileContext context = (FileContext)fileNode;
            return GetReparsePoint(context.Node, context.Path, ref reparseData);
        }

        /// <summary>
        /// GetReparsePoint of a file system whose link points into this volume calls these two with
        /// a path rooted at this volume, as TryFromPath returned it.
        /// </summary>
        bool ISymlinkFileSystem.IsSymlink(string serverPath)
        {
            Node node = FindNode(serverPath);
            return node != null && node.IsReparsePoint();
        }

        string ISymlinkFileSystem.GetSymlinkTargetPath(string serverPath)
        {
            Node node = FindNode(serverPath);

            if (node == null || !node.IsReparsePoint())
                return null;

            return ReadSymlinkTarget(node, serverPath);
        }

        /// <summary>
        /// Queued rather than run inline: the selector file is still being closed, and the switch
        /// needs the workspace write lock and the server.
        /// </summary>
        void PlasticSelector.INotifySelectorChanged.NotifySelectorChanged(string newSelector)
        {
            ThreadPool.QueueUserWorkItem(
                ChangeSelector.Run,
                new ChangeSelector.Info(
                    mWkInfo,
                    mWkContent,
                    mFileCache,
                    mPlasticApi,
                    mWkTree,
                    mWkChangesTree,
                    newSelector,
                    mMarkFilesAsDirty,
                    mSetSelectorProgress,
                    mRecordItemAccess,
                    mFileDownloader,
                    mSolveWorkingBranch,
                    mDownloadThreadsCount,
                    mShowNotification));
        }

        internal class FileStatusEntry
        {
            internal string Filename { get; set; }
            internal Virtualization.Diagnostics.FileState Status { get; set; }
        }

        /// <summary>
        /// The files at a path (a file, or the files of a folder and, when recursive, below it)
        /// with how their content is held: private and checked-out content is local, a controlled
        /// file is a placeholder until its revision is in the shared cache.
        /// </summary>
        internal IEnumerable<FileStatusEntry> GetFileStatus(string path, bool recursive)
        {
            List<FileStatusEntry> result = new List<FileStatusEntry>();
            // An empty path means the root, and a path that matches nothing gives an empty list.
            Node node = FindNode(string.IsNullOrEmpty(path) ? ROOT_PATH : path);

            if (node == null)
                return result;

            if (!node.IsDirectory())
            {
                result.Add(BuildFileStatusEntry(node, path));
                return result;
            }

            if (recursive)
            {
                foreach (WalkTree.FileStatus status in WalkTree.GetFileStatuses(node, mVirtualFiles, mFileCache))
                {
                    // Any leading separator is trimmed from the WalkTree path so that Combine
                    // joins it below path.
                    result.Add(new FileStatusEntry()
                    {
                        Filename = CombineWinFspPath.Combine(path, status.Path.TrimStart(SEPARATOR[0])),
                        Status = GetFileState(status.IsControlled, status.ContentKind),
                    });
                }
                return result;
            }

            foreach (Node child in node.GetChildrenCopy())
            {
                // Without recursion, only the folder's direct files are reported; subfolders and
                // virtual files are left out.
                if (!child.IsDirectory() && !mVirtualFiles.Contains(child.GetNodeId()))
                    result.Add(BuildFileStatusEntry(child, CombineWinFspPath.Combine(path, child.Name)));
            }
            return result;
        }

        /// <summary>
        /// The content id (revision hash) of each path, in order; empty for a path that has no
        /// revision.
        /// </summary>
        internal List<string> GetContentIDs(string[] paths)
        {
            List<string> result = new List<string>(paths.Length);

            foreach (string path in paths)
            {
                Node node = string.IsNullOrEmpty(path) ? null : FindNode(path);
                // The revision hash serves as content id. A missing path, a private node or a
                // revision without a hash all give an empty string, which keeps results aligned
                // with paths by index.
                result.Add(node == null || node.ControlledInfo == null ?
                    string.Empty : node.ControlledInfo.RevInfo.Hash ?? string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Downloads into the shared cache the controlled files under basePath that match the
        /// requested patterns.
        /// </summary>
        internal Task PrefetchPathsAsync(string basePath, string[] paths)
        {
            // GetTree runs when the task starts, not when this is called. The downloader stops
            // when StopDownloadsAndUpdates cancels mUpdateTasksToken.
            return Task.Run(() => PrefetchUpdateStrategy.Run(
                mWkContent.GetTree(),
                string.IsNullOrEmpty(basePath) ? ROOT_PATH : basePath,
                paths,
                new UpdateFileCache(mFileCache),
                new UpdateFileDownloader(mFileCache, mDownloadThreadsCount, mUpdateTasksToken.Token)));
        }

        FileStatusEntry BuildFileStatusEntry(Node node, string path)
        {
            WalkTree.FileStatus status = WalkTree.FileStatus.BuildFileStatus(node, path, mFileCache);
            return new FileStatusEntry()
            {
                Filename = path,
                Status = GetFileState(status.IsControlled, status.ContentKind),
            };
        }

        /// <summary>
        /// Maps where content lives to a state. Local content is a full file when private and a
        /// dirty hydrated placeholder when controlled. Content in the shared cache is a hydrated
        /// placeholder, and anything else is a bare placeholder.
        /// </summary>
        static Virtualization.Diagnostics.FileState GetFileState(
            bool bIsControlled, WalkTree.FileStatus.ContentKinds contentKind)
        {
            if (contentKind == WalkTree.FileStatus.ContentKinds.Local)
                return bIsControlled ?
                    Virtualization.Diagnostics.FileState.DirtyHydratedPlaceholder :
                    Virtualization.Diagnostics.FileState.FullFile;

            return contentKind == WalkTree.FileStatus.ContentKinds.Shared ?
                Virtualization.Diagnostics.FileState.HydratedPlaceholder :
                Virtualization.Diagnostics.FileState.Placeholder;
        }

        /// <summary>
        /// Tries each kind of name in a fixed order and builds the context for the first that
        /// matches. The order is: a tree node, the .virtual file at the root, then history, info,
        /// annotate and spec names, which exist only as dynamic nodes. A path crossing a symlink
        /// returns STATUS_REPARSE before any of these.
        /// </summary>
        int TryOpenContext(string fileName, FileSystemRights rights, out FileContext context)
        {
            context = null;

            Node root;
            bool mustReparse;
            Node node = FindNode(fileName, out root, out mustReparse);

            if (mustReparse)
                return NtStatus.STATUS_REPARSE;

            if (node != null)
            {
                IVirtualFile virtualFile;

                // Whether a tree node opens as Tree or Virtual depends only on whether
                // VirtualFiles knows its node id.
                if (!mVirtualFiles.TryGetFile(node.GetNodeId(), out virtualFile))
                {
                    context = new FileContext(node, fileName, FileContext.Kind.Tree, rights);
                    return NtStatus.STATUS_SUCCESS;
                }

                // The virtual file prepares its content for the access asked, or refuses it.
                if (!virtualFile.TrySetup(rights))
                    return NtStatus.STATUS_ACCESS_DENIED;

                context = new FileContext(node, fileName, FileContext.Kind.Virtual, rights);
                return NtStatus.STATUS_SUCCESS;
            }

            if (IsDotVirtual(fileName))
            {
                context = new FileContext(
                    mDotVirtual.Node, fileName, FileContext.Kind.DotVirtual, rights);
                return NtStatus.STATUS_SUCCESS;
            }

            Node dynamicNode;

            // History, info and annotate nodes are created on demand from the path. ReleaseContext
            // hands each back to the same object that made it.
            if (mHistory.TryCreate(
                    root, fileName, rights, mPlasticApi, mShowNotification, out dynamicNode))
            {
                context = new FileContext(dynamicNode, fileName, dynamicNode.IsDirectory() ?
                    FileContext.Kind.HistoryDirectory : FileContext.Kind.HistoryFile, rights);
                return NtStatus.STATUS_SUCCESS;
            }

            if (mInfoFiles.TryCreateFile(
                    root, fileName, rights, mFileCache, mLocalFiles, out dynamicNode))
            {
                context = new FileContext(
                    dynamicNode, fileName, FileContext.Kind.InfoFile, rights);
                return NtStatus.STATUS_SUCCESS;
            }

            if (mAnnotateFiles.TryCreateFile(
                    root, fileName, rights, mPlasticApi, mLocalFiles, out dynamicNode))
            {
                context = new FileContext(
                    dynamicNode, fileName, FileContext.Kind.AnnotateFile, rights);
                return NtStatus.STATUS_SUCCESS;
            }

            // "a.txt#cs_1": that revision, read-only, straight from the shared cache.
            string specFilePath;

            // Spec files need read access; any other access falls through to not found. CreateFile
            // returns 0 on success and yields the path of the revision content, which is opened
            // read-only.
            if (GrantedAccess.IsReadAccess(rights) && SpecNode.CreateFile(
                    fileName, FileShare.Read, FileMode.Open, FileOptions.None, root,
                    mFileCache, mFileDownloader, mPlasticApi, mFsRequestStats,
                    mRecordItemAccess, mShowNotification, out specFilePath) == 0)
            {
                // A new private node, not attached to the tree, carries the name and, once set,
                // the content length for BuildFileInfo.
                dynamicNode = Node.BuildPrivateNode(
                    DateTime.Now, GetNameFromWinFspPath.Get(fileName), FileAttributes.ReadOnly);
                context = new FileContext(
                    dynamicNode, fileName, FileContext.Kind.SpecFile, rights);
                context.Stream = BuildFileStream.Build(specFilePath, FileMode.Open, FileAccess.Read);
                dynamicNode.UpdateSize(context.Stream.Length);
                return NtStatus.STATUS_SUCCESS;
            }

            return NtStatus.STATUS_OBJECT_NAME_NOT_FOUND;
        }

        /// <summary>
        /// Write access is refused for any kind other than tree and virtual before anything is
        /// opened. A null stream from OpenNodeFileStream becomes access denied.
        /// </summary>
        int OpenStream(FileContext context, bool bForWriting)
        {
            if (bForWriting && !IsWritableKind(context))
                return NtStatus.STATUS_ACCESS_DENIED;

            // ForWriting checks a read-only controlled file out first, taking the workspace write
            // lock itself, so no workspace lock is held here.
            FileStream stream = bForWriting ?
                OpenNodeFileStream.ForWriting(
                    context.Path, context.Node, mVirtualFiles, mFileCache, mFileDownloader,
                    mLocalFiles, mFsRequestStats, mRecordItemAccess, mWkInfo, mWkContent,
                    mSolveWorkingBranch, mLockItem, mChangesTreeOperations,
                    mWorkspaceLockPid, GetOperationProcessId(),
                    mWkTree, mWkChangesTree, mShowNotification) :
                OpenNodeFileStream.ForReading(
                    context.Path, context.Node, mHistory, mInfoFiles, mAnnotateFiles,
                    mVirtualFiles, mFileCache, mFileDownloader, mLocalFiles, mFsRequestStats,
                    mRecordItemAccess, mShowNotification);

            if (stream == null)
                return NtStatus.STATUS_ACCESS_DENIED;

            lock (context)
            {
                // Any earlier stream on the handle is closed and replaced, for example the read
                // stream of a handle that now writes.
                if (context.Stream != null)
                    context.Stream.Close();

                context.Stream = stream;
            }

            return NtStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// A stream that can already write is reused; a missing or read-only one is replaced
        /// through OpenStream.
        /// </summary>
        int EnsureWritableStream(FileContext context)
        {
            if (context.Stream != null && context.Stream.CanWrite)
                return NtStatus.STATUS_SUCCESS;

            return OpenStream(context, true);
        }

        /// <summary>
        /// Every caller holds the handle lock here. The node gets the current UTC time and the new
        /// size, IsModified makes Cleanup bump the version, and a virtual file is told its content
        /// changed.
        /// </summary>
        void MarkAsWritten(FileContext context, long size)
        {
            context.Node.UpdateWriteLocalInfo(DateTime.UtcNow, size);
            context.IsModified = true;

            IVirtualFile virtualFile;
            if (context.NodeKind == FileContext.Kind.Virtual &&
                mVirtualFiles.TryGetFile(context.Node.GetNodeId(), out virtualFile))
                virtualFile.ContentChanged();
        }

        /// <summary>
        /// Removes the node as the delete disposition asked; CleanUp records the delete of a
        /// controlled item and releases its lock. A refused delete leaves the node in place.
        /// </summary>
        void Delete(FileContext context, string path)
        {
            // Non-tree handles are ignored; CanDelete has already refused them.
            if (context.NodeKind != FileContext.Kind.Tree)
                return;

            Node node = context.Node;
            // The handle's stream is closed before the local file is deleted below.
            CloseStream(context);

            if (!TryEnterWriteLock("delete", path))
                return;

            bool bDeleted;

            try
            {
                Node root = mWkContent.GetTree();

                ApplyNodeOperation.CleanUp(
                    root, node, path, mLocalFiles, mWkInfo.Name, mSolveWorkingBranch,
                    mUnlockItem, mChangesTreeOperations, mSpecialEditCandidates,
                    mWorkspaceLockPid, GetOperationProcessId(), mWkTree, mWkChangesTree,
                    mXlinksPendingToDelete, mShowNotification);

                // Success is judged by looking the path up again: the delete happened when the
                // path no longer leads to this node.
                bDeleted = WalkTree.Find(root, path) != node;

                if (bDeleted)
                    mWkContent.IncreaseVersion();
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitWriteLock();
            }

            // Directories have no local file. For a file, the content kept under its node id is
            // removed after the lock is released.
            if (!bDeleted || node.IsDirectory())
                return;

            mLocalFiles.Delete(node.GetNodeId());

            if (IsWorkspaceLockFile.Check(node.Name))
                mWorkspaceLockPid = WorkspaceLock.None;
        }

        /// <summary>
        /// Virtual and dynamic files close their streams themselves and drop their references.
        /// </summary>
        void ReleaseContext(FileContext context)
        {
            FileStream stream;

            lock (context)
            {
                // The stream is detached under the handle lock, the same lock that Read and Write
                // hold while they use it.
                stream = context.Stream;
                context.Stream = null;
            }

            switch (context.NodeKind)
            {
                case FileContext.Kind.Virtual:
                    // When CloseFile returns false, VirtualFiles did not close the stream, so it
                    // is closed here.
                    if (!mVirtualFiles.CloseFile(context.Node, stream) && stream != null)
                        stream.Close();
                    return;
                case FileContext.Kind.HistoryDirectory:
                    mHistory.CloseDir(context.Node);
                    return;
                case FileContext.Kind.HistoryFile:
                    mHistory.CloseFile(context.Node, stream);
                    return;
                case FileContext.Kind.InfoFile:
                    mInfoFiles.CloseFile(context.Node, stream, mLocalFiles);
                    return;
                case FileContext.Kind.AnnotateFile:
                    mAnnotateFiles.CloseFile(context.Node, stream, mLocalFiles);
                    return;
            }

            // Tree, spec and .virtual handles fall through here and just close their stream, if
            // they have one.
            if (stream != null)
                stream.Close();
        }

        void CloseStream(FileContext context)
        {
            lock (context)
            {
                if (context.Stream == null)
                    return;

                context.Stream.Close();
                context.Stream = null;
            }
        }

        /// <summary>
        /// Builds the whole listing at once: the dot entries (skipped for the root), then the
        /// children sorted ignoring case, minus virtual files that ask not to be listed. Both dot
        /// entries carry the directory's own info.
        /// </summary>
        List<KeyValuePair<string, FspFileInfo>> ListDirectory(FileContext context, string marker)
        {
            int beginTick = Environment.TickCount;

            try
            {
                Node dir = context.Node;
                List<KeyValuePair<string, FspFileInfo>> result =
                    new List<KeyValuePair<string, FspFileInfo>>();

                if (!dir.IsDirectory())
                    return result;

                // A history directory gets one entry per revision the first time it is listed.
                if (context.NodeKind == FileContext.Kind.HistoryDirectory)
                    History.FillDirEntriesIfNeeded(
                        mHistory, mWkContent.GetTree(), dir, context.Path, mPlasticApi);

                if (context.Path != ROOT_PATH)
                {
                    result.Add(new KeyValuePair<string, FspFileInfo>(".", BuildFileInfo(dir)));
                    result.Add(new KeyValuePair<string, FspFileInfo>("..", BuildFileInfo(dir)));
                }

                List<Node> children = dir.GetChildrenCopy();
                // Sorting by name keeps entry positions the same from one call to the next, so a
                // listing resumed after a marker continues where it stopped.
                children.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

                foreach (Node child in children)
                {
                    IVirtualFile virtualFile;
                    if (mVirtualFiles.TryGetFile(child.GetNodeId(), out virtualFile) &&
                        !virtualFile.ShouldGetListed())
                        continue;

                    result.Add(new KeyValuePair<string, FspFileInfo>(
                        child.Name, BuildFileInfo(child)));
                }

                // The listing goes on after the last name the OS got.
                if (marker != null)
                {
                    // Everything up to and including the marker is dropped. For example, with '.',
                    // '..', 'a', 'b', 'c' and marker 'a', only 'b' and 'c' remain. An unknown
                    // marker gives index -1 and removes nothing.
                    int markerIndex = result.FindIndex(
                        entry => string.Equals(entry.Key, marker, StringComparison.OrdinalIgnoreCase));
                    result.RemoveRange(0, markerIndex + 1);
                }

                return result;
            }
            finally
            {
                mFsRequestStats.Add(
                    PlasticFsMethods.ReadDirectory, Environment.TickCount - beginTick, DateTime.Now);
            }
        }

        /// <summary>
        /// A node that is not a symlink gives STATUS_NOT_A_REPARSE_POINT, and an unreadable target
        /// gives access denied.
        /// </summary>
        int GetReparsePoint(Node node, string path, ref byte[] reparseData)
        {
            if (!node.IsReparsePoint())
                return NtStatus.STATUS_NOT_A_REPARSE_POINT;

            string target = ReadSymlinkTarget(node, path);

            if (target == null)
                return NtStatus.STATUS_ACCESS_DENIED;

            // A target inside a mounted workspace that is a symlink itself is followed, so the
            // link leads to the final item.
            for (int i = 0; i < MAX_SYMLINK_HOPS && Path.IsPathRooted(target); i++)
            {
                PlasticFileSystem targetFileSystem;
                string targetPath;

                // The walk ends at a relative target, at a target no mounted workspace holds, at
                // one that is not a symlink, or after MAX_SYMLINK_HOPS rounds. It keeps the last
                // target found.
                if (!mFindFileSystem.TryFromPath(target, out targetFileSystem, out targetPath))
                    break;

                ISymlinkFileSystem symlinkFileSystem = targetFileSystem;

                if (!symlinkFileSystem.IsSymlink(targetPath))
                    break;

                target = symlinkFileSystem.GetSymlinkTargetPath(targetPath);
            }

            // The reparse data carries whatever target the walk ended on.
            reparseData = BuildSymlinkReparseData(target);
            return NtStatus.STATUS_SUCCESS;
        }

        /// <summary>
        /// A symlink's revision content is its target.
        /// </summary>
        string ReadSymlinkTarget(Node node, string path)
        {
            FileStream stream = OpenNodeFileStream.ForReadingSymlink(
                path, node, mFileCache, mFileDownloader, mLocalFiles, mFsRequestStats,
                mRecordItemAccess, mShowNotification);

            if (stream == null)
                return null;

            // The stream is disposed together with the reader. The text is trimmed and converted
            // by WindowsPath.FromCmPath.
            using (StreamReader reader = new StreamReader(stream))
                return WindowsPath.FromCmPath(reader.ReadToEnd().Trim());
        }

        Node FindNode(string path)
        {
            Node root;
            bool mustReparse;
            return FindNode(path, out root, out mustReparse);
        }

        /// <summary>
        /// Holds the read lock only during the lookup. It also returns the root it searched, so the
        /// later dynamic-name checks use that same tree.
        /// </summary>
        Node FindNode(string path, out Node root, out bool mustReparse)
        {
            mWkContent.ReaderWriterLock.EnterReadLock();

            try
            {
                root = mWkContent.GetTree();
                return WalkTree.Find(root, path, out mustReparse);
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Waits up to LOCK_TIMEOUT_MS (60 s). A caller that gets true must release the write lock
        /// in a finally; a caller that gets false must not release it.
        /// </summary>
        bool TryEnterWriteLock(string operation, string path)
        {
            if (mWkContent.ReaderWriterLock.TryEnterWriteLock(LOCK_TIMEOUT_MS))
                return true;

            mLog.ErrorFormat("Could not {0} '{1}' because the workspace is busy", operation, path);
            return false;
        }

        /// <summary>
        /// Compares by reference with the root's child named after the configured folder, so a
        /// folder with that name deeper in the tree does not count.
        /// </summary>
        bool IsConfigDir(Node node)
        {
            return mWkContent.GetTree().GetChildByName(
                ClientConfig.Get().GetWkConfigDir()) == node;
        }

        /// <summary>
        /// False until Mounted builds mDotVirtual, and true only for that name directly under the
        /// root.
        /// </summary>
        bool IsDotVirtual(string fileName)
        {
            return mDotVirtual != null && DotVirtual.IsDotVirtualFile(fileName) &&
                GetParentWinFspPath.Get(fileName) == ROOT_PATH;
        }

        /// <summary>
        /// Tree and virtual handles are the only ones that may write; history, info, annotate, spec
        /// and .virtual handles are read-only.
        /// </summary>
        static bool IsWritableKind(FileContext context)
        {
            return context.NodeKind == FileContext.Kind.Tree ||
                   context.NodeKind == FileContext.Kind.Virtual;
        }

        /// <summary>
        /// The workspace lock file holds the id of the process that runs the operation; the lock
        /// counts only while that process runs.
        /// </summary>
        int ReadWorkspaceLockPid(Node lockNode)
        {
            // Content that is not a number, a pid with no running process, or any read failure
            // gives WorkspaceLock.None. For example, content " 4242\r\n" yields 4242 if that
            // process runs.
            try
            {
                string content = File.ReadAllText(mLocalFiles.GetPathForFile(lockNode.GetNodeId()));

                int pid;
                if (!int.TryParse(content.Trim(), out pid))
                    return WorkspaceLock.None;

                // Throws when no process with that id runs.
                Process.GetProcessById(pid).Dispose();
                return pid;
            }
            catch (Exception)
            {
                return WorkspaceLock.None;
            }
        }

        /// <summary>
        /// The id of the process behind the current WinFsp request, passed to the node operations
        /// alongside the lock owner's pid.
        /// </summary>
        static int GetOperationProcessId()
        {
            return (int)FileSystemHost.GetOperationProcessId();
        }

        /// <summary>
        /// For example, Directory alone leaves 0 after the mask and becomes Normal, while Hidden
        /// with Directory gives Hidden.
        /// </summary>
        static FileAttributes GetNewFileAttributes(uint fileAttributes)
        {
            FileAttributes result = (FileAttributes)fileAttributes & ~FileAttributes.Directory;
            return result == 0 ? FileAttributes.Normal : result;
        }

        /// <summary>
        /// Directories report size 0. Allocation rounds the size up to whole 4096-byte units, so
        /// 5000 gives 8192 and 0 gives 0. The node keeps a single write time, which is repeated as
        /// the access and change times, and the node id serves as the index number.
        /// </summary>
        static FspFileInfo BuildFileInfo(Node node)
        {
            Node.FileInfo nodeInfo = node.GetFileInfo();

            FspFileInfo result = new FspFileInfo();
            result.FileAttributes = nodeInfo.FileAttributes;
            result.ReparseTag = node.IsReparsePoint() ? ReparseTags.IO_REPARSE_TAG_SYMLINK : 0;
            result.FileSize = node.IsDirectory() ? 0 : nodeInfo.FileSize;
            result.AllocationSize =
                (result.FileSize + ALLOCATION_UNIT - 1) / ALLOCATION_UNIT * ALLOCATION_UNIT;
            result.CreationTime = (ulong)nodeInfo.CreationTime;
            result.LastAccessTime = (ulong)nodeInfo.LastWriteTime;
            result.LastWriteTime = (ulong)nodeInfo.LastWriteTime;
            result.ChangeTime = (ulong)nodeInfo.LastWriteTime;
            result.IndexNumber = node.GetNodeId();
            return result;
        }

        /// <summary>
        /// REPARSE_DATA_BUFFER for IO_REPARSE_TAG_SYMLINK with the target as both substitute and
        /// print name; a relative target carries SYMLINK_FLAG_RELATIVE.
        /// </summary>
        static byte[] BuildSymlinkReparseData(string target)
        {
            // Encoding.Unicode is UTF-16LE, two bytes per character, so name.Length is already a
            // byte count.
            byte[] name = Encoding.Unicode.GetBytes(target);
            // A 20-byte header is followed by the target twice: the substitute name at path offset
            // 0, then the print name right after it. For a 3-character target, name has 6 bytes,
            // the buffer has 32, the data length is 24 and the print name offset is 6.
            byte[] result = new byte[20 + 2 * name.Length];

            BitConverter.GetBytes(ReparseTags.IO_REPARSE_TAG_SYMLINK).CopyTo(result, 0);
            BitConverter.GetBytes((ushort)(12 + 2 * name.Length)).CopyTo(result, 4);
            // Offset 6 is the reserved field, left zero. Offset 8 is the substitute name offset,
            // 0, and offset 12 is the print name offset, just past it.
            BitConverter.GetBytes((ushort)0).CopyTo(result, 8);
            BitConverter.GetBytes((ushort)name.Length).CopyTo(result, 10);
            BitConverter.GetBytes((ushort)name.Length).CopyTo(result, 12);
            BitConverter.GetBytes((ushort)name.Length).CopyTo(result, 14);
            BitConverter.GetBytes(Path.IsPathRooted(target) ? 0u : SYMLINK_FLAG_RELATIVE)
                .CopyTo(result, 16);
            name.CopyTo(result, 20);
            name.CopyTo(result, 20 + name.Length);
            return result;
        }

        /// <summary>
        /// A self-relative descriptor built by hand (building one from SDDL fails under Mono):
        /// owner and group Everyone, and a DACL that grants Everyone full access.
        /// </summary>
        static byte[] BuildSecurityDescriptor()
        {
            byte[] everyone = { 1, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0 };

            // The size adds up the header (20), owner and group SIDs (12 each), ACL header (8),
            // ACE header and mask (8) and the ACE's SID (12), 72 bytes in all; the offsets below
            // follow that order.
            byte[] result = new byte[20 + 12 + 12 + 8 + 8 + 12];
            result[0] = 1;                                              // revision
            BitConverter.GetBytes((ushort)0x8004).CopyTo(result, 2);   // self-relative, DACL present
            BitConverter.GetBytes(20).CopyTo(result, 4);               // owner
            BitConverter.GetBytes(32).CopyTo(result, 8);               // group
            BitConverter.GetBytes(44).CopyTo(result, 16);              // DACL
            everyone.CopyTo(result, 20);
            everyone.CopyTo(result, 32);

            result[44] = 2;                                             // ACL revision
            // 28 is the 8-byte ACL header plus the 20-byte ACE, which is its 8 bytes of header and
            // mask plus the 12-byte SID.
            BitConverter.GetBytes((ushort)28).CopyTo(result, 46);      // ACL size
            BitConverter.GetBytes((ushort)1).CopyTo(result, 48);       // one ACE
            result[52] = 0;                                             // ACCESS_ALLOWED_ACE
            result[53] = 3;                                             // object and container inherit
            BitConverter.GetBytes((ushort)20).CopyTo(result, 54);      // ACE size
            BitConverter.GetBytes(0x1F01FF).CopyTo(result, 56);        // FILE_ALL_ACCESS
            everyone.CopyTo(result, 60);
            return result;
        }

        readonly WorkspaceInfo mWkInfo;
        readonly WorkspaceContent mWkContent;
        readonly PlasticAPI mPlasticApi;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly VirtualFiles mVirtualFiles;
        readonly PlasticWkTree mWkTree;
        readonly PlasticWkChangesTree mWkChangesTree;
        readonly PlasticSetSelectorProgress mSetSelectorProgress;
        readonly FileCache mFileCache;
        readonly FileCache.IFileDownloader mFileDownloader;
        readonly FsRequestStats mFsRequestStats;
        readonly RecordItemAccess mRecordItemAccess;
        readonly FlexibleBufferPool mBufferPool;
        readonly short mDownloadThreadsCount;
        readonly int mUnityDebugPrintLevel;
        readonly IFindFileSystem mFindFileSystem;
        readonly IShowNotification mShowNotification;
        readonly CancellationTokenSource mUpdateTasksToken;

        readonly ChangesTreeOperations mChangesTreeOperations;
        readonly SolveWorkingBranch mSolveWorkingBranch;
        readonly ILockItem mLockItem = new LockItem();
        readonly IUnlockItem mUnlockItem = new UnlockItem();
        readonly ISaveControlledContentAsPrivate mSaveControlledContentAsPrivate;
        readonly SpecialEditMovedCandidates mSpecialEditCandidates = new SpecialEditMovedCandidates();
        readonly LastCreatedFiles mLastCreatedFiles;
        readonly XlinksPendingToDelete mXlinksPendingToDelete = new XlinksPendingToDelete();
        readonly History mHistory = new History();
        readonly InfoFiles mInfoFiles = new InfoFiles();
        readonly AnnotateFiles mAnnotateFiles = new AnnotateFiles();

        /// <summary>
        /// These five are set in Mounted and used again in Unmounted, and they stay null before
        /// mounting.
        /// </summary>
        DotVirtual mDotVirtual;
        TransactionServer mServiceServer;
        ServiceAPIBindings mServiceBindings;
        CancellationTokenSource mServiceToken;
        Task mServiceRun;

        /// <summary>
        /// Set in Init, because it needs the WinFsp host.
        /// </summary>
        IMarkFilesAsDirty mMarkFilesAsDirty;
        /// <summary>
        /// The pid read from the workspace lock file, or WorkspaceLock.None. It is volatile because
        /// callbacks on different threads update and read it.
        /// </summary>
        volatile int mWorkspaceLockPid = WorkspaceLock.None;

        /// <summary>
        /// Serves both as the sector size and as the rounding unit for allocation sizes.
        /// </summary>
        const ushort ALLOCATION_UNIT = 4096;
        const int LOCK_TIMEOUT_MS = 60000;
        const int MAX_SYMLINK_HOPS = 32;
        const uint SYMLINK_FLAG_RELATIVE = 1;
        const string FILE_SYSTEM_NAME = "PlasticFS";
        const string WORKSPACE_LOCK_FILE = "plastic.lck";

        static readonly string SEPARATOR = Path.DirectorySeparatorChar.ToString();
        static readonly string ROOT_PATH = SEPARATOR;

        static readonly ILog mLog = LogManager.GetLogger("PlasticFileSystem");
    }
}
