/*
 * Generates, on demand, a hidden read-only .status file at the workspace root that holds the
 * printed workspace status. Add creates its node under the root. TrySetup runs only for read
 * requests: it computes the pending changes with CalculateChanges while holding the workspace read
 * lock and this instance's lock. WriteStatusContent then renders those changes through the status
 * printer into the node's local content file, and TrySetup records the new size and time.
 * OpenForReading serves that file as it is, while writing and resetting are refused by returning
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;

using Codice.Client.Commands;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.WkStatus.Printers;
using System.Text;

namespace PlasticFs.Writable.Virtual
{
    /// <summary>
    /// This class represents a special virtual file named .status that is in the root of the virtual file system.
    /// Its content is always the same as an equivalent 'plastic status'
    /// </summary>
    internal class DotStatus : IVirtualFile
    {
        internal const string NAME = ".status";

        /// <summary>
        /// Serializes content regeneration so that two TrySetup calls never write the content file
        /// at the same time.
        /// </summary>
        private readonly object mSyncLock = new object();
        private readonly VirtualFiles mVirtualFiles;
        private readonly WorkspaceLocalFiles mLocalFiles;
        private readonly WorkspaceContent mWkContent;
        private readonly string mWkPath;
        private readonly Node mDotPlasticNode;
        private readonly Node mNode;
        private readonly FileCache mFileCache;
        private readonly FileCache.IFileDownloader mFileDownloader;
        private readonly IShowNotification mShowNotification;
        private readonly FsRequestStats mFsRequestStats;
        private readonly RecordItemAccess mRecordItemAccess;

        /// <summary>
        /// Creates the .status child of root and marks it as a private, read-only node stamped with
        /// now; TrySetup produces its content later.
        /// </summary>
        internal static Node Add(Node root, DateTime now)
        {
            Node child = root.CreateChild(NAME);

            child.InitPrivate(now, FileAttributes.ReadOnly);

            return child;
        }

        internal DotStatus(
            Node node,
            Node dotPlasticNode,
            string wkPath,
            WorkspaceContent wkContent,
            WorkspaceLocalFiles localFiles,
            VirtualFiles virtualFiles,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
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

        /// <summary>
        /// Returns false here, unlike the dynamic and selector files, which return true.
        /// </summary>
        bool IVirtualFile.ShouldGetListed()
        {
            return false;
        }

        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
        {
            // Only requests with read access regenerate the content; any other request fails
            // setup.
            if (!GrantedAccess.IsReadAccess(fsRights))
                return false;

            string contentPath = mLocalFiles.GetPathForFile(
                mNode.GetNodeId());

            // Built outside both locks, so the locked section covers only the change calculation
            // and the write.
            WorkspaceStatusOptions wkStatusOptions = CalculateChanges.BuilWorkspaceStatusOptions();

            // The workspace read lock is taken first and the instance lock second, and they are
            // released in the opposite order. Waiting more than 60000 ms (one minute) for either
            // lock makes setup fail instead of blocking.
            if (!mWkContent.ReaderWriterLock.TryEnterReadLock(60000))
                return false;

            try
            {
                bool bGotLock = false;

                try
                {
                    Monitor.TryEnter(
                        mSyncLock,
                        60000,
                        ref bGotLock);

                    if (!bGotLock)
                        return false;

                    // The changeset id, tree and repository spec are read while the read lock is
                    // held, so they describe the same workspace state as the computed changes.
                    long changesetId = mWkContent.GetChangesetId();

                    Node rootNode = mWkContent.GetTree();

                    Codice.CM.Common.RepositorySpec repSpec = rootNode.ControlledInfo.RepSpec;

                    // Changes are recomputed from the changes tree and the root node on every
                    // setup, so each successful read-access open sees the current status rather
                    // than a stored one.
                    List<ChangeInfo> changes =
                        CalculateChanges.ForRootNode(
                            mWkPath,
                            wkStatusOptions,
                            mWkContent.GetChangesTree(),
                            rootNode,
                            mDotPlasticNode,
                            mVirtualFiles,
                            mLocalFiles,
                            mFileCache,
                            mFileDownloader,
                            mFsRequestStats,
                            mRecordItemAccess,
                            false,
                            mShowNotification);

                    long size = WriteStatusContent(
                        mWkPath,
                        contentPath,
                        repSpec,
                        changesetId,
                        changes);

                    // The node's size must match the bytes just written, so readers get exactly
                    // the new content length.
                    mNode.UpdateWriteLocalInfo(
                        DateTime.UtcNow,
                        size);

                    return true;
                }
                finally
                {
                    if (bGotLock)
                        Monitor.Exit(mSyncLock);
                }
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitReadLock();
            }
        }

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

        void IVirtualFile.CloseFile(FileStream fileStream)
        {
            fileStream.Close();
        }

        /// <summary>
        /// Renders the status through WorkspaceStatusPrinter into contentPath, truncating any
        /// previous content, and returns the resulting file length in bytes.
        /// </summary>
        static long WriteStatusContent(
            string wkPath,
            string contentPath,
            Codice.CM.Common.RepositorySpec repSpec,
            long changeset,
            List<ChangeInfo> changes)
        {
            WorkspaceStatusOutput statusOutput = BuildWorkspaceStatusOutput(
                wkPath,
                repSpec,
                changeset,
                changes);

            using (FileStream fs = new FileStream(
                contentPath,
                FileMode.Create,
                FileAccess.Write))
            using (StreamWriter writer = new StreamWriter(fs))
            {
                ((IWorkspaceStatusPrinter)new WorkspaceStatusPrinter(
                        wkPath,
                        BuildWorkspaceStatusPrinterParams(),
                        new WriterCmdNotifier(writer)))
                    .PrintOutput(statusOutput);

                // Flushing the StreamWriter before reading fs.Length is needed; otherwise text
                // still in the writer's buffer would be missing from the reported size.
                writer.Flush();
                return fs.Length;
            }
        }

        /// <summary>
        /// Assembles the printer input: the given changes, one WorkspaceStatus for the loaded
        /// changeset, the workspace configuration and a head status. The WorkspaceInfo is named
        /// after the last path segment, so wkPath /home/u/wk gives the name wk. The head status
        /// takes its changeset from the working branch of the root mount point.
        /// </summary>
        static WorkspaceStatusOutput BuildWorkspaceStatusOutput(
            string wkPath,
            Codice.CM.Common.RepositorySpec repSpec,
            long changeset,
            List<ChangeInfo> changes)
        {
            WorkspaceStatusOutput statusOutput = new WorkspaceStatusOutput();

            statusOutput.StatusResult = new WorkspaceStatusResult();
            statusOutput.StatusResult.Changes = changes;

            statusOutput.WorkspaceStatusList = new List<WorkspaceStatus>();
            statusOutput.WorkspaceStatusList.Add(new WorkspaceStatus
            {
                RepSpec = repSpec,
                Changeset = changeset
            });

            Codice.CM.Common.WorkspaceInfo wkInfo = new Codice.CM.Common.WorkspaceInfo(
                Path.GetFileName(wkPath), wkPath);

            WorkspaceConfigurationCalculator calculator = new WorkspaceConfigurationCalculator();
            // The working mode code computed here selects both the mode text and the spec prefix
            // passed to SetWorkspaceConfiguration.
            calculator.Calculate(wkInfo, false);

            string workingModeCode = calculator.GetWorkingModeCode();

            statusOutput.SetWorkspaceConfiguration(
                WorkingModeCode.GetWorkingModeString(workingModeCode),
                WorkingModeCode.GetSpecPrefix(workingModeCode),
                calculator.GetWorkingObject(),
                calculator.GetRepository());

            Codice.CM.Common.Mount.MountPointWithPath mountPoint = 
                Codice.CM.Common.Mount.MountPointWithPath.BuildWorkspaceRootMountPoint(repSpec);

            Codice.CM.Common.BranchInfo wkBranchInfo = WorkingBranchCalculator.GetWorkingBranch(
                wkInfo, mountPoint);

            // The head status uses the working branch's changeset, which can differ from the
            // loaded changeset recorded above.
            statusOutput.SetHeadWorkspaceStatus(repSpec, wkBranchInfo.Changeset);

            return statusOutput;
        }

        /// <summary>
        /// Forces paths relative to the workspace root and the new header format in the printed
        /// status.
        /// </summary>
        static WorkspaceStatusPrinterParams BuildWorkspaceStatusPrinterParams()
        {
            return new WorkspaceStatusPrinterParams
            {
                HasToForcePrintWkRootRelativePaths = true,
                NewHeader = true
            };
        }

        /// <summary>
        /// Adapts ICmdNotifier to the content file. Only NotifyMessage and NotifyRawMessage write
        /// lines; display objects, errors, exceptions, partial writes and encoding changes are
        /// dropped, so the file holds just the printed status lines.
        /// </summary>
        class WriterCmdNotifier : ICmdNotifier
        {
            StreamWriter mWriter;

            internal WriterCmdNotifier(StreamWriter writer)
            {
                mWriter = writer;
            }

            void ICmdNotifier.DisplayObject(object obj)
            {
                return;
            }

            void ICmdNotifier.NotifyError(string msg)
            {
                return;
            }

            void ICmdNotifier.NotifyException(Exception ex, object obj)
            {
                return;
            }

            void ICmdNotifier.NotifyMessage(string msg)
            {
                mWriter.WriteLine(msg);
            }

            void ICmdNotifier.NotifyMessageWrite(string msg)
            {
                return;
            }

            void ICmdNotifier.NotifyRawError(string msg, params object[] rawFields)
            {
                return;
            }

            void ICmdNotifier.NotifyRawMessage(string msg, params object[] rawFields)
            {
                // msg is a composite format string: for example, msg "{0} {1}" with the fields "A"
                // and "b.txt" writes the line "A b.txt".
                mWriter.WriteLine(string.Format(msg, rawFields));
            }

            void ICmdNotifier.SetEncoding(Encoding encoding)
            {
                return;
            }
        }
    }
}
