/*
 * Keeps a set of mounted dynamic workspace drives in step with a workspaces file, and maps full
 * paths to the file system of the drive that holds them. In auto mode StartForAutoMode reads the
 * file, starts a drive per workspace and launches a background thread. That thread's ReloadLoop
 * polls the file's write time and, on a change, calls Reload to stop, start or move drives and
 * purge the storage of deleted workspaces. Single workspace mode starts one drive and no thread.
 * Stop comes last: it ends the loop, stops drives and ML work, then disposes the shared cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.LogWrapper;

using PlasticFs.Ml;
using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.WinFsp;

namespace PlasticFs
{
    /// <summary>
    /// Also serves path lookups for the drives it builds, since it passes itself to
    /// BuildPlasticFsDrive as the IFindFileSystem.
    /// </summary>
    internal class RunDynamicWorkspaces : IFindFileSystem
    {
        internal RunDynamicWorkspaces(
            FileCache sharedCache,
            BuildPlasticFsDrive buildDrive,
            GenerateMlBindings generateMlBindings,
            TrainPredictionEngines trainPredictionEngines,
            bool enableDefenderExclusions,
            IShowNotification showNotification)
        {
            mSharedCache = sharedCache;
            mBuildDrive = buildDrive;
            mGenerateMlBindings = generateMlBindings;
            mTrainPredictionEngines = trainPredictionEngines;
            mEnableDefenderExclusions = enableDefenderExclusions;
            mShowNotification = showNotification;
        }

        /// <summary>
        /// Uses the first running drive whose client path contains fullPath and returns the
        /// remainder. Example: ClientPath C:\wk and fullPath C:\wk\src\a.cs give fsRootedPath
        /// \src\a.cs, with its leading separator kept.
        /// </summary>
        bool IFindFileSystem.TryFromPath(
            string fullPath,
            out PlasticFileSystem fileSystem,
            out string fsRootedPath)
        {
            PlasticFs drive;

            if (!TryGetDriveContainingPath(fullPath, out drive))
            {
                fileSystem = null;
                fsRootedPath = null;
                return false;
            }

            fileSystem = drive.FileSystem.PlasticFileSystem;
            fsRootedPath = fullPath.Substring(drive.WorkspaceInfo.ClientPath.Length);
            return true;
        }

        bool TryGetDriveContainingPath(string fullPath, out PlasticFs drive)
        {
            // Read under the lock because the reload thread replaces mDrives and
            // StopDriveAndRemove edits it in place.
            lock (mSyncLock)
            {
                drive = mDrives.FirstOrDefault(
                    d => Codice.Client.Common.PathHelper.IsContainedOn(fullPath, d.WorkspaceInfo.ClientPath));

                return drive != null;
            }
        }

        internal List<PlasticFs> GetDrives()
        {
            lock (mSyncLock)
            {
                // A copy, so callers can enumerate it without holding mSyncLock while a reload
                // swaps or edits the live list.
                return mDrives.ToList();
            }
        }

        /// <summary>
        /// Sets the files and wait time the reload thread relies on, so it must run before that
        /// thread starts. Reading the file here records its write time, so the loop does not reload
        /// the same contents on its first check. Workspaces that fail to start are left out of
        /// mDrives and are tried again on the next reload caused by a change to the file.
        /// </summary>
        internal void StartForAutoMode(
            string workspacesFilePath,
            string deletedWorkspacesFilePath,
            TimeSpan reloadTime,
            IShowNotification showNotification)
        {
            mWorkspacesFile = new PlasticWorkspacesFile(workspacesFilePath);
            mDeletedWorkspacesFile = new DeletedWorkspacesFile(deletedWorkspacesFilePath);
            mWaitTime = reloadTime;

            List<Codice.CM.Common.WorkspaceInfo> definedWorkspaces = mWorkspacesFile.Read();

            List<PlasticFs> drives = new List<PlasticFs>();
            foreach (Codice.CM.Common.WorkspaceInfo wkInfo in definedWorkspaces)
            {
                PlasticFs newDrive;
                if (TryStartDynamicWorkspace(wkInfo, showNotification, out newDrive))
                    drives.Add(newDrive);
            }

            mDrives = drives;

            mThread = new Thread(ReloadLoop);
            // A background thread never keeps the process alive on its own; Stop joins it for an
            // orderly end.
            mThread.IsBackground = true;
            mThread.Name = "RunDynamicWorkspaces";
            mThread.Start();
        }

        /// <summary>
        /// Starts one drive from explicit parameters and runs no reload thread, so mThread stays
        /// null and Stop shuts everything down directly. A null drive from FromParams or any
        /// exception gives false; the log also gets the inner exception's message, while the
        /// notification shows only the outer one.
        /// </summary>
        internal bool StartForSingleWorkpsaceMode(
            string treeSpec, Guid workspaceId, string drivePath)
        {
            try
            {
                PlasticFs drive = mBuildDrive.FromParams(
                    mSharedCache, treeSpec, workspaceId, drivePath, this);

                if (drive == null)
                    return false;

                drive.FileSystem.Start(drive.WorkspaceInfo.ClientPath);

                mDrives = new List<PlasticFs> { drive };

                return true;
            }
            catch (Exception ex)
            {
                string fullMessage = ex.Message;
                if (ex.InnerException != null)
                    fullMessage += " " + ex.InnerException.Message;

                mLog.ErrorFormat(
                    "Could not start workspace '{0}': {1}",
                    drivePath, fullMessage);

                mShowNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.CouldNotStartWorkspaceErrorTitle,
                        drivePath),
                    ex.Message);
                return false;
            }
        }

        /// <summary>
        /// With no reload thread (single workspace mode, or auto mode never started), this shuts
        /// everything down directly. Otherwise the thread stops the drives and the ML bindings on
        /// its way out, or this does once the join returns if the thread's loop crashed.
        /// </summary>
        internal void Stop()
        {
            if (mThread == null)
            {
                StopDrives();
                StopGenerateMlBindings();
                StopTrainPredictionEngines();
                mSharedCache.Dispose();
                return;
            }

            // A repeated call returns here, so the thread is joined and the cache disposed once.
            if (mbStopped)
                return;

            mLog.InfoFormat("Stopping RunDynamicWorkspaces thread...");

            mbStopped = true;

            lock (mSyncLock)
            {
                // Wakes the reload thread if it is in Monitor.Wait, so it checks mbStopped now
                // instead of after the rest of mWaitTime.
                Monitor.Pulse(mSyncLock);
            }

            // The shared cache is disposed only after the join and after every drive is stopped,
            // so no drive still running can touch it.
            mThread.Join();

            // A crashed loop never reached its own shutdown, so the drives and ML bindings are
            // stopped here instead.
            if (mbLoopCrashed)
            {
                StopDrives();
                StopGenerateMlBindings();
            }

            // The prediction engines and the cache are released only here, never by the reload
            // thread.
            StopTrainPredictionEngines();
            mSharedCache.Dispose();

            mLog.InfoFormat("RunDynamicWorkspaces thread stopped!");
        }

        /// <summary>
        /// Polls the workspaces file every mWaitTime. Stop() pulses the lock to cut a wait short.
        /// Any exception ends the loop for good and leaves the current drives running until Stop.
        /// </summary>
        void ReloadLoop()
        {
            try
            {
                while (!mbStopped)
                {
                    // When the file is unchanged, wait up to mWaitTime; Monitor.Wait releases
                    // mSyncLock while waiting, so lookups and GetDrives are not blocked.
                    if (!mWorkspacesFile.HasChanged())
                    {
                        lock (mSyncLock)
                        {
                            Monitor.Wait(mSyncLock, mWaitTime);
                        }
                        continue;
                    }

                    // The reload holds the lock, so lookups wait while drives are stopped and
                    // started; Reload also sets mDrives itself.
                    lock (mSyncLock)
                    {
                        mDrives = Reload(mWorkspacesFile.Read(), mDrives, mShowNotification);
                        Monitor.Wait(mSyncLock, mWaitTime);
                    }
                }

                // Normal exit after Stop. StopDrives takes mSyncLock again, which works because a
                // thread may re-enter a lock it already holds.
                lock (mSyncLock)
                {
                    StopDrives();
                    StopGenerateMlBindings();
                }
            }
            catch (Exception ex)
            {
                // Tells Stop to do the shutdown this loop skipped.
                mbLoopCrashed = true;
                mLog.ErrorFormat("RunDynamicWorkspaces thread loop crashed: {0}", ex.Message);
                mShowNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.RunDynamicWorkspacesThreadLoopCrashedErrorTitle),
                    ex.Message);
            }
        }

        /// <summary>
        /// Compares the workspaces in the file with the running drives using Equals. Defined but
        /// not loaded ones are started. Loaded but not defined ones are stopped, lose their
        /// Defender exclusion and are queued as deleted with the current time.
        /// </summary>
        List<PlasticFs> Reload(
            List<Codice.CM.Common.WorkspaceInfo> definedWorkspaces,
            List<PlasticFs> loadedDrives,
            IShowNotification showNotification)
        {
            List<Codice.CM.Common.WorkspaceInfo> loadedWorkspaces = loadedDrives.Select(d => d.WorkspaceInfo).ToList();

            List<Codice.CM.Common.WorkspaceInfo> hasToBeStarted = definedWorkspaces.Where(
                v => !loadedWorkspaces.Contains(v)).ToList();

            List<Codice.CM.Common.WorkspaceInfo> hasToBeStopped = loadedWorkspaces.Where(
                v => !definedWorkspaces.Contains(v)).ToList();

            List<DeletedWorkspaceInfo> deletedWorkspaces = mDeletedWorkspacesFile.Read();

            foreach (Codice.CM.Common.WorkspaceInfo wkInfo in hasToBeStopped)
            {
                if (mEnableDefenderExclusions)
                    ExcludeFromRtp.RemoveExclusionPath(wkInfo.ClientPath, showNotification);

                deletedWorkspaces.Add(new DeletedWorkspaceInfo(wkInfo.Id, DateTime.Now));
            }

            // A workspace still defined but whose client path changed, ignoring case, is restarted
            // at the new path: a drive at C:\wk whose entry now says D:\wk goes into both lists.
            // This runs after the loop above, so the workspace is not marked deleted, and its
            // exclusion is moved rather than removed.
            foreach (Codice.CM.Common.WorkspaceInfo wkInfo in loadedWorkspaces)
            {
                Codice.CM.Common.WorkspaceInfo definedWorkspace = definedWorkspaces.Find(
                    v => v.Equals(wkInfo));

                if (definedWorkspace == null)
                    continue;

                if (string.Equals(
                        wkInfo.ClientPath,
                        definedWorkspace.ClientPath,
                        StringComparison.OrdinalIgnoreCase))
                    continue;

                hasToBeStopped.Add(wkInfo);
                hasToBeStarted.Add(definedWorkspace);

                if (mEnableDefenderExclusions)
                    ExcludeFromRtp.MoveExclusionPath(
                        wkInfo.ClientPath, definedWorkspace.ClientPath, showNotification);
            }

            List<PlasticFs> newDrives = new List<PlasticFs>();
            // Keeps the drives that stay, in their order, and stops the rest; newly started drives
            // are appended after them.
            foreach (PlasticFs drive in loadedDrives)
            {
                if (hasToBeStopped.Contains(drive.WorkspaceInfo))
                {
                    mLog.InfoFormat("Stopping workspace '{0}' ('{1}')",
                        drive.WorkspaceInfo.Name, drive.WorkspaceInfo.ClientPath);
                    drive.FileSystem.Stop();
                    continue;
                }

                newDrives.Add(drive);
            }

            foreach (Codice.CM.Common.WorkspaceInfo wkInfo in hasToBeStarted)
            {
                mLog.InfoFormat("Starting workspace '{0}' ('{1}')", wkInfo.Name, wkInfo.ClientPath);

                PlasticFs newDrive;
                if (TryStartDynamicWorkspace(wkInfo, showNotification, out newDrive))
                    newDrives.Add(newDrive);
            }

            // Purges storage of deleted workspaces once ShouldDeleteWorkspaceStorage accepts their
            // deletion time. An entry whose Id is running again is dropped without deleting
            // anything; one whose delete fails stays for a later reload. RemoveAt(i--) keeps the
            // index on the next entry: removing A from [A, B] at i = 0 makes i -1, then 0, which
            // now holds B.
            for (int i = 0; i < deletedWorkspaces.Count; i++)
            {
                DeletedWorkspaceInfo info = deletedWorkspaces[i];

                if (!mBuildDrive.ShouldDeleteWorkspaceStorage(info.Deleted))
                    continue;

                if (newDrives.Any(d => d.WorkspaceInfo.Id == info.Id))
                {
                    deletedWorkspaces.RemoveAt(i--);
                    continue;
                }

                mLog.InfoFormat("Deleting workspace storage for '{0}'", info.Id);

                if (mBuildDrive.TryDeleteWorkspaceStorage(info.Id))
                    deletedWorkspaces.RemoveAt(i--);
            }

            // Set before the write, so Stop still stops the drives started above if it throws.
            mDrives = newDrives;

            // Saves the entries added or removed above so they persist; a failed write throws up
            // to ReloadLoop and ends it.
            mDeletedWorkspacesFile.Write(deletedWorkspaces);

            return newDrives;
        }

        /// <summary>
        /// Builds and mounts a drive for one workspace. The initial tree spec is looked up by
        /// workspace id, and a Defender exclusion is added only when that spec is not blank. The
        /// spec is removed only after the file system starts, so a failed start keeps it for the
        /// next attempt. Any exception is logged, shown and turned into false with newDrive null,
        /// even if the drive was built before Start threw.
        /// </summary>
        bool TryStartDynamicWorkspace(
            Codice.CM.Common.WorkspaceInfo wkInfo,
            IShowNotification showNotification,
            out PlasticFs newDrive)
        {
            try
            {
                string treeSpec = GetDynamicWorkspaces.GetInitialTreeSpec(
                    mWorkspacesFile.FilePath, wkInfo.Id);
                if (mEnableDefenderExclusions && !string.IsNullOrWhiteSpace(treeSpec))
                    ExcludeFromRtp.AddExclusionPath(wkInfo.ClientPath, showNotification);

                newDrive = mBuildDrive.FromWorkspaceInfo(mSharedCache, wkInfo, treeSpec, this);

                // A null drive means no start and no spec removal.
                if (newDrive == null)
                    return false;

                newDrive.FileSystem.Start(FixDrivePath.Fix(newDrive.WorkspaceInfo.ClientPath));

                GetDynamicWorkspaces.RemoveInitialTreeSpec(mWorkspacesFile.FilePath, wkInfo.Id);

                return true;
            }
            catch (Exception ex)
            {
                string fullMessage = ex.Message;
                if (ex.InnerException != null)
                    fullMessage += " " + ex.InnerException.Message;

                mLog.ErrorFormat(
                    "Could not start workspace '{0}': {1}",
                    wkInfo.ClientPath, fullMessage);
                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat(
                        "StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                mShowNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CouldNotStartWorkspaceErrorTitle, wkInfo.Name),
                    ex.Message);
                newDrive = null;
                return false;
            }
        }

        /// <summary>
        /// Stops every drive but keeps the list; mDrives is null when nothing was ever started.
        /// </summary>
        void StopDrives()
        {
            if (mDrives == null)
                return;

            mLog.Info("Stopping drives");

            lock (mSyncLock)
            {
                mDrives.ForEach(delegate(PlasticFs d) { d.FileSystem.Stop(); });
            }
        }

        void StopGenerateMlBindings()
        {
            if (mGenerateMlBindings == null)
                return;

            mLog.Info("Stopping GenerateMlBindings thread");
            mGenerateMlBindings.Stop();
        }

        void StopTrainPredictionEngines()
        {
            if (mTrainPredictionEngines == null)
                return;

            mLog.Info("Stopping TrainFilePredictionEngine timer");
            mTrainPredictionEngines.Dispose();
        }

        /// <summary>
        /// Stops and removes the first drive whose workspace Equals wkInfo; a null argument or no
        /// match does nothing. Returning straight after Remove keeps the foreach from advancing
        /// over the changed list, which would throw.
        /// </summary>
        internal void StopDriveAndRemove(Codice.CM.Common.WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                return;

            lock (mSyncLock)
            {
                foreach (PlasticFs drive in mDrives)
                {
                    if (!drive.WorkspaceInfo.Equals(wkInfo))
                        continue;

                    drive.FileSystem.Stop();
                    mDrives.Remove(drive);
                    return;
                }
            }
        }

        /// <summary>
        /// Tracks the workspaces file by its last write time. Read records it and HasChanged
        /// compares against it, so each write is seen once.
        /// </summary>
        class PlasticWorkspacesFile
        {
            internal string FilePath { get { return mFilePath; } }

            internal PlasticWorkspacesFile(string filePath)
            {
                mFilePath = filePath;
            }

            internal bool HasChanged()
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(mFilePath);

                    // A missing file or an error counts as no change, so the loop just keeps
                    // waiting.
                    if (!fileInfo.Exists)
                        return false;

                    return fileInfo.LastWriteTimeUtc != mLastUpdateTime;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "There was an error trying to determine if '{0}' changed: {1}",
                        mFilePath, ex.Message);
                    return false;
                }
            }

            internal List<Codice.CM.Common.WorkspaceInfo> Read()
            {
                if (!File.Exists(mFilePath))
                    return new List<Codice.CM.Common.WorkspaceInfo>();

                // A failed read is retried up to MAX_READ_RETRIES times, 100 ms apart. The last
                // failure is rethrown after its pause, about one second in all, and in ReloadLoop
                // that ends the loop.
                for (int i = 0; i < MAX_READ_RETRIES; i++)
                {
                    try
                    {
                        List<Codice.CM.Common.WorkspaceInfo> result =
                            GetDynamicWorkspaces.GetFromFile(mFilePath);
                        mLastUpdateTime = File.GetLastWriteTimeUtc(mFilePath);
                        return result;
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat(
                            "There was an error reading '{0}' (retry {1}/{2}): {3}",
                            mFilePath, i + 1, MAX_READ_RETRIES, ex.Message);

                        Thread.Sleep(TimeSpan.FromMilliseconds(100));

                        if (i == MAX_READ_RETRIES - 1)
                            throw;
                    }
                }

                return new List<Codice.CM.Common.WorkspaceInfo>();
            }

            DateTime mLastUpdateTime;
            readonly string mFilePath;

            const int MAX_READ_RETRIES = 10;

            static readonly ILog mLog = LogManager.GetLogger("PlasticWorkspacesFile");
        }

        /// <summary>
        /// Loads and saves the deleted workspaces with their deletion times. Unlike the workspaces
        /// file, read errors are not retried: they are logged and rethrown, as are write errors.
        /// </summary>
        class DeletedWorkspacesFile
        {
            internal string FilePath { get { return mFilePath; } }

            internal DeletedWorkspacesFile(string filePath)
            {
                mFilePath = filePath;
            }

            internal bool HasChanged()
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(mFilePath);

                    if (!fileInfo.Exists)
                        return false;

                    return fileInfo.LastWriteTimeUtc != mLastUpdateTime;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "There was an error trying to determine if '{0}' changed: {1}",
                        mFilePath, ex.Message);
                    return false;
                }
            }

            internal List<DeletedWorkspaceInfo> Read()
            {
                // A missing file means no pending deletions.
                if (!File.Exists(mFilePath))
                    return new List<DeletedWorkspaceInfo>();

                try
                {
                    List<DeletedWorkspaceInfo> result =
                        DeletedWorkspaceInfo.GetFromFile(mFilePath, mLog);
                    mLastUpdateTime = File.GetLastWriteTimeUtc(mFilePath);
                    return result;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "There was an error reading '{0}': {1}",
                        mFilePath, ex.Message);
                    throw;
                }
            }

            internal void Write(List<DeletedWorkspaceInfo> workspaces)
            {
                try
                {
                    DeletedWorkspaceInfo.SaveToFile(mFilePath, workspaces);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "There was an error writing '{0}': {1}",
                        mFilePath, ex.Message);
                    throw;
                }
            }

            DateTime mLastUpdateTime;
            readonly string mFilePath;

            static readonly ILog mLog = LogManager.GetLogger("DeletedWorkspacesFile");
        }

        /// <summary>
        /// Written by Stop and read by the reload thread without the lock, hence volatile.
        /// </summary>
        volatile bool mbStopped;
        /// <summary>
        /// Set by the reload thread when its loop throws, and read by Stop after the join.
        /// </summary>
        volatile bool mbLoopCrashed;
        List<PlasticFs> mDrives;

        PlasticWorkspacesFile mWorkspacesFile;
        DeletedWorkspacesFile mDeletedWorkspacesFile;
        TimeSpan mWaitTime;

        readonly FileCache mSharedCache;
        readonly BuildPlasticFsDrive mBuildDrive;
        readonly TrainPredictionEngines mTrainPredictionEngines;
        readonly GenerateMlBindings mGenerateMlBindings;
        readonly bool mEnableDefenderExclusions;
        readonly IShowNotification mShowNotification;

        /// <summary>
        /// Null in single workspace mode, which is how Stop chooses its path.
        /// </summary>
        Thread mThread;
        /// <summary>
        /// Guards mDrives and is also the monitor for the loop's waits and Stop's pulse.
        /// </summary>
        readonly object mSyncLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("ReloadWorkspaces");
    }
}
