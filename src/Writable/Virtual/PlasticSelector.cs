/*
 * Holds the workspace selector text and mirrors it in a read-write virtual file. The first
 * successful TrySetup writes the constructor's selector to the local content file, and later
 * setups leave that file alone. Edits through the write or reset streams mark the selector change
 * as in progress. On CloseFile, a newer node write time causes the file to be reloaded and stored
 * as the selector. The new selector is passed to the registered receiver unless the dot-plastic
 * node has a plastic.setselectordontupdate child. One lock with a one-minute wait guards all of
 * this state.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

using Codice.LogWrapper;
using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.Virtual
{
    internal class PlasticSelector : IVirtualFile
    {
        /// <summary>
        /// Receives each accepted selector text read back from the file.
        /// </summary>
        internal interface INotifySelectorChanged
        {
            void NotifySelectorChanged(string newSelector);
        }

        internal PlasticSelector(
            Node node,
            Node dotPlasticNode,
            string selector,
            WorkspaceContent wkContent,
            WorkspaceLocalFiles localFiles,
            ISetSelectorProgress setSelectorProgress,
            IShowNotification showNotification)
        {
            mNode = node;
            mDotPlasticNode = dotPlasticNode;
            mSelector = selector;
            mWkContent = wkContent;
            mLocalFiles = localFiles;
            mSetSelectorProgress = setSelectorProgress;
            mShowNotification = showNotification;

            // Starts one second in the past, and TrySetup stamps the node with this time. Any
            // later write therefore leaves the node newer than the mark, which makes CloseFile
            // reload the file. For example, an instance built at 10:00:00 gets the mark 09:59:59.
            mSelectorWriteTimeUtc = DateTime.UtcNow.AddSeconds(-1);
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return true;
        }

        /// <summary>
        /// Returns the current selector under the lock, throwing if the lock cannot be taken within
        /// 60000 ms.
        /// </summary>
        internal string GetSelectorText()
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
                        "plastic.selector is locked");

                return mSelector;
            }
            finally
            {
                if (bGotLock)
                    Monitor.Exit(mSyncLock);
            }
        }

        /// <summary>
        /// Sets the single receiver of change notifications, replacing any earlier one.
        /// </summary>
        internal void AddNotifyOnSelectorChanged(
            INotifySelectorChanged notify)
        {
            mNotifyOnSelectorChanged = notify;
        }

        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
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

                // Read access is always allowed; any other access is refused with an error
                // notification when CanWriteSelector is false.
                if (!GrantedAccess.IsReadAccess(fsRights) &&
                    !CanWriteSelector(mDotPlasticNode, mWkContent))
                {
                    mShowNotification.ShowError(
                        Localization.Get().GetString(Localization.Name.CantChangeSelectorNotificationTitle),
                        Localization.Get().GetString(Localization.Name.CantChangeSelectorPendingChangesErrorMessage));
                    return false;
                }

                // Currently we assume that the selector that was set on mount is the only one in use.
                // Checked-in or checked-out changes do not overwrite the content of the selector,
                // i.e. the selector file is not treated as a Controlled file.
                if (mbInitialized)
                    return true;

                long size = WriteSelectorContent(
                    mLocalFiles.GetPathForFile(mNode.GetNodeId()),
                    mSelector);

                mNode.UpdateWriteLocalInfo(mSelectorWriteTimeUtc, size);
                mbInitialized = true;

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
            // Flags the selector change as in progress through the shared ISetSelectorProgress.
            mSetSelectorProgress.SetInProgress();
        }

        FileStream IVirtualFile.OpenForReading()
        {
            return OpenFile(mNode, mLocalFiles);
        }

        FileStream IVirtualFile.OpenForWriting()
        {
            return OpenFile(mNode, mLocalFiles);
        }

        FileStream IVirtualFile.OpenForReset()
        {
            return OpenFile(mNode, mLocalFiles);
        }

        /// <summary>
        /// Closes the stream first, then reloads only when the node's last write time is later than
        /// the recorded mark, so closing an unmodified file does not re-read it. The mark advances
        /// only after a successful reload, so a rejected empty file is checked again on the next
        /// close.
        /// </summary>
        void IVirtualFile.CloseFile(FileStream fileStream)
        {
            fileStream.Close();

            bool bGotLock = false;

            try
            {
                Monitor.TryEnter(
                    mSyncLock,
                    60000,
                    ref bGotLock);

                if (!bGotLock)
                    throw new Exception(
                        "plastic.selector is locked");

                DateTime lastWriteUtcTime = mNode.GetUtcLastWriteTime();

                if (lastWriteUtcTime <= mSelectorWriteTimeUtc)
                    return;

                if (TryReloadFile())
                    mSelectorWriteTimeUtc = lastWriteUtcTime;
            }
            finally
            {
                if (bGotLock)
                    Monitor.Exit(mSyncLock);
            }
        }

        /// <summary>
        /// Reads the whole file; empty content is rejected and leaves the stored selector
        /// unchanged. Otherwise the selector is replaced, the receiver is told unless the
        /// dont-update flag is set, and the node size is set to the file length.
        /// </summary>
        bool TryReloadFile()
        {
            string selector;
            long size;

            using (FileStream fs = new FileStream(
                mLocalFiles.GetPathForFile(mNode.GetNodeId()),
                FileMode.Open,
                FileAccess.Read))
            using (StreamReader reader = new StreamReader(fs))
            {
                selector = reader.ReadToEnd();
                size = fs.Length;
            }

            if (string.IsNullOrEmpty(selector))
                return false;

            mLog.DebugFormat("New selector is [{0}]", selector);

            mSelector = selector;

            if (!IsDontUpdateFlagSet(mDotPlasticNode))
                mNotifyOnSelectorChanged.NotifySelectorChanged(mSelector);

            mNode.UpdateSize(size);
            return true;
        }

        /// <summary>
        /// Allows writing when the dont-update flag file exists; otherwise allows it only when the
        /// workspace content has no changes tree.
        /// </summary>
        static bool CanWriteSelector(Node dotPlasticNode, WorkspaceContent wkContent)
        {
            if (IsDontUpdateFlagSet(dotPlasticNode))
                return true;

            return !wkContent.HasChangesTree();
        }

        static bool IsDontUpdateFlagSet(Node dotPlasticNode)
        {
            // The flag is simply the presence of a child with this exact name under the
            // dot-plastic node; its content is never read.
            return dotPlasticNode.GetChildByName("plastic.setselectordontupdate") != null;
        }

        static long WriteSelectorContent(string path, string selectorText)
        {
            using (FileStream fs = new FileStream(
                path,
                FileMode.Create,
                FileAccess.Write))
            using (StreamWriter writer = new StreamWriter(fs))
            {
                writer.Write(selectorText);
                writer.Flush();

                return fs.Length;
            }
        }

        /// <summary>
        /// All three open modes share this ReadWrite stream on the existing local file.
        /// </summary>
        static FileStream OpenFile(Node node, WorkspaceLocalFiles localFiles)
        {
            return BuildFileStream.Build(
                localFiles.GetPathForFile(node.GetNodeId()),
                FileMode.Open,
                FileAccess.ReadWrite);
        }

        readonly object mSyncLock = new object();
        readonly Node mNode;
        readonly Node mDotPlasticNode;
        readonly WorkspaceContent mWkContent;
        readonly WorkspaceLocalFiles mLocalFiles;

        string mSelector;

        readonly ISetSelectorProgress mSetSelectorProgress;
        readonly IShowNotification mShowNotification;

        INotifySelectorChanged mNotifyOnSelectorChanged;

        DateTime mSelectorWriteTimeUtc = DateTime.MinValue;

        /// <summary>
        /// Set after the first content write, so later setups do not overwrite edits.
        /// </summary>
        bool mbInitialized;

        static readonly ILog mLog = LogManager.GetLogger("plastic.selector");
    }
}
