/*
 * Turns a mount request into a running workspace drive. First the mount directory is prepared: a
 * missing path is accepted, an empty or broken folder is removed, and a non-empty one is moved
 * aside. Then BuildFileSystemComponents supplies the model and handlers, which are wired to a
 * periodic content saver, a PlasticFileSystem, selector change notification and a background
 * initial cache update. The result is wrapped in a PlasticFs. The class also decides when storage
 * left behind by deleted workspaces may be removed and removes it; all settings come from the
 * constructor and are kept in readonly fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using PlasticFs.Writable;
using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;
using PlasticFs.Writable.WinFsp;

namespace PlasticFs
{
    /// <summary>
    /// Every mount built by one instance shares the same storage root, download threads, cache
    /// limits and optional services.
    /// </summary>
    internal class BuildPlasticFsDrive
    {
        internal BuildPlasticFsDrive(
            PlasticAPI plasticApi,
            string storagePath,
            TimeSpan workspaceContentAutoSavePeriod,
            short downloadThreadsCount,
            int cacheMaxSizeInGb,
            int initialSizeToPrefetchInGb,
            int unityDebugPrintLevel,
            TimeSpan deletedWorkspaceStoragePeriod,
            Ml.GenerateMlBindings generateMlBindings,
            Ml.TrainPredictionEngines trainPredictionEngines,
            int maxPredictedFiles,
            IShowNotification showNotification)
        {
            mPlasticApi = plasticApi;
            mStoragePath = storagePath;
            mWorkspaceContentAutoSavePeriod = workspaceContentAutoSavePeriod;
            mDownloadThreadsCount = downloadThreadsCount;
            mCacheMaxSizeInGb = cacheMaxSizeInGb;
            mInitialSizeToPrefetchInGb = initialSizeToPrefetchInGb;
            mUnityDebugPrintLevel = unityDebugPrintLevel;
            mDeletedWorkspaceStoragePeriod = deletedWorkspaceStoragePeriod;
            mGenerateMlBindings = generateMlBindings;
            mTrainPredictionEngines = trainPredictionEngines;
            mMaxPredictedFiles = maxPredictedFiles;
            mShowNotification = showNotification;
        }

        /// <summary>
        /// Mounts a known workspace at its client path; returns null when the mount directory
        /// cannot be prepared, after the user has already been shown why.
        /// </summary>
        internal PlasticFs FromWorkspaceInfo(
            FileCache sharedCache,
            WorkspaceInfo wkInfo,
            string initialTreeSpec,
            IFindFileSystem findFileSystem)
        {
            // The directory check runs on the client path as given, before FixDrivePath normalizes
            // it for mounting.
            if (!CleanDirectoryIfExistsAndEmpty(wkInfo.Name, wkInfo.ClientPath))
                return null;

            // A new stats collector for each mount, shared by the status handlers and the file
            // system.
            FsRequestStats fsRequestStats = new FsRequestStats(MONITOR_STATS_INTERVAL_IN_SECS);

            string drivePath = FixDrivePath.Fix(wkInfo.ClientPath);

            // The last argument is false, so .status and the workspace status nodes are always
            // created for drives built here.
            BuildFileSystemComponents.Components components =
                BuildFileSystemComponents.Create(
                    initialTreeSpec,
                    mPlasticApi,
                    mShowNotification,
                    wkInfo.Id,
                    mStoragePath,
                    drivePath,
                    sharedCache,
                    mDownloadThreadsCount,
                    "winfsp",
                    fsRequestStats,
                    mGenerateMlBindings,
                    mTrainPredictionEngines,
                    mMaxPredictedFiles,
                    false);

            // Built from the content and file path in Components, so saves go to the same file
            // that a later remount loads.
            FrequentlySaveWorkspaceContent frequentlySaveWorkspaceContent =
                FrequentlySaveWorkspaceContent.Build(components.WorkspaceContent,
                    components.WorkspaceContentFilePath,
                    mWorkspaceContentAutoSavePeriod);

            // One source per mount: the file system receives the source and the background
            // downloader receives its token.
            CancellationTokenSource updateTasksToken = new CancellationTokenSource();

            PlasticFileSystem plasticFileSystem = new PlasticFileSystem(
                wkInfo,
                components.WorkspaceContent,
                components.PlasticApi,
                components.WkLocalFiles,
                components.VirtualFiles,
                components.WkTree,
                components.WkChangesTree,
                components.PlasticSelector,
                components.PlasticSetSelectorProgress,
                sharedCache,
                components.CacheFileDownloader,
                fsRequestStats,
                components.RecordItemAccess,
                FlexibleBufferPool.Shared,
                mDownloadThreadsCount,
                mUnityDebugPrintLevel,
                findFileSystem,
                mShowNotification,
                updateTasksToken);

            // Registered after the file system exists, so selector changes reach it.
            components.PlasticSelector.AddNotifyOnSelectorChanged(plasticFileSystem);

            // Started after the file system is built; the work runs on the thread pool and does
            // not delay the return.
            LaunchInitialUpdateStrategy(components.IsNewlyCreated,
                components.WorkspaceContent.GetTree(),
                sharedCache, mCacheMaxSizeInGb, mInitialSizeToPrefetchInGb,
                mDownloadThreadsCount, updateTasksToken.Token);

            return new PlasticFs(wkInfo, new PlasticFileSystemHost(plasticFileSystem, frequentlySaveWorkspaceContent));
        }

        /// <summary>
        /// Mounts from a spec and optional drive; with no drive given, the highest free letter is
        /// picked.
        /// </summary>
        internal PlasticFs FromParams(
            FileCache sharedCache,
            string spec,
            Guid wkId,
            string drive,
            IFindFileSystem findFileSystem)
        {
            // The drive is normalized with the same FixDrivePath helper that FromWorkspaceInfo
            // uses.
            string wkPath = string.IsNullOrEmpty(drive) ?
                GetFreeDriveLetter() : FixDrivePath.Fix(drive);

            // The name follows the path rule, so a bare drive letter gives "dynamicWk".
            string wkName = BuildFileSystemComponents.GetWorkspaceNameFromPath(wkPath);

            if (!CleanDirectoryIfExistsAndEmpty(wkName, wkPath))
                return null;

            FsRequestStats fsRequestStats = new FsRequestStats(MONITOR_STATS_INTERVAL_IN_SECS);

            BuildFileSystemComponents.Components components
                = BuildFileSystemComponents.Create(
                    spec,
                    mPlasticApi,
                    mShowNotification,
                    wkId,
                    mStoragePath,
                    wkPath,
                    sharedCache,
                    mDownloadThreadsCount,
                    "winfsp",
                    fsRequestStats,
                    mGenerateMlBindings,
                    mTrainPredictionEngines,
                    mMaxPredictedFiles,
                    false);

            FrequentlySaveWorkspaceContent frequentlySaveWorkspaceContent
                = FrequentlySaveWorkspaceContent.Build(components.WorkspaceContent,
                    components.WorkspaceContentFilePath,
                    mWorkspaceContentAutoSavePeriod);

            CancellationTokenSource updateTasksToken = new CancellationTokenSource();

            PlasticFileSystem plasticFileSystem = new PlasticFileSystem(
                components.WorkspaceInfo,
                components.WorkspaceContent,
                components.PlasticApi,
                components.WkLocalFiles,
                components.VirtualFiles,
                components.WkTree,
                components.WkChangesTree,
                components.PlasticSelector,
                components.PlasticSetSelectorProgress,
                sharedCache,
                components.CacheFileDownloader,
                fsRequestStats,
                components.RecordItemAccess,
                FlexibleBufferPool.Shared,
                mDownloadThreadsCount,
                mUnityDebugPrintLevel,
                findFileSystem,
                mShowNotification,
                updateTasksToken);

            components.PlasticSelector.AddNotifyOnSelectorChanged(plasticFileSystem);

            LaunchInitialUpdateStrategy(components.IsNewlyCreated,
                components.WorkspaceContent.GetTree(),
                sharedCache, mCacheMaxSizeInGb, mInitialSizeToPrefetchInGb,
                mDownloadThreadsCount, updateTasksToken.Token);

            return new PlasticFs(
                components.WorkspaceInfo, 
                new PlasticFileSystemHost(plasticFileSystem, frequentlySaveWorkspaceContent));
        }

        /// <summary>
        /// True once more than the retention period has passed since deletion; with a 7-day period,
        /// a workspace deleted 8 days ago qualifies.
        /// </summary>
        internal bool ShouldDeleteWorkspaceStorage(DateTime deleted)
        {
            return DateTime.Now - deleted > mDeletedWorkspaceStoragePeriod;
        }

        /// <summary>
        /// Returns false instead of throwing, after logging the failure.
        /// </summary>
        internal bool TryDeleteWorkspaceStorage(Guid id)
        {
            try
            {
                // Deletes recursively the same per-workspace folder that BuildFileSystemComponents
                // uses for this id.
                Directory.Delete(BuildFileSystemComponents.GetWorkspaceStoragePath(mStoragePath, id), true);
                return true;
            }
            catch (Exception ex)
            {
                // The inner exception's message is appended because it often holds the underlying
                // cause.
                string error = ex.Message;
                if (ex.InnerException != null)
                    error += " " + ex.InnerException.Message;

                mLog.ErrorFormat("Could not delete workspace storage '{0}': {1}", id, error);
                return false;
            }
        }

        /// <summary>
        /// Queues the background prefetch that fills the shared cache with the tree's files.
        /// </summary>
        static void LaunchInitialUpdateStrategy(
            bool isNewlyCreated,
            Node tree,
            FileCache fileCache,
            int cacheMaxSizeInGb,
            int initialSizeToPrefetchInGb,
            short downloaderThreadsCount,
            CancellationToken token)
        {
            // The casts happen before multiplying so the byte counts do not overflow int; for
            // example 10 GB gives 10737418240 bytes.
            ulong cacheMaxSize = (ulong)cacheMaxSizeInGb * 1024 * 1024 * 1024;
            long initialSizeToPrefetch = (long)initialSizeToPrefetchInGb * 1024 * 1024 * 1024;

            // Remounts get 60% of the budget, so 10 GB becomes 6442450944 bytes, while new
            // workspaces keep all of it.
            if (!isNewlyCreated)
                cacheMaxSize = (ulong)(cacheMaxSize * 0.6);

            // Runs on a pool thread; the downloader holds the cancellation token of this mount.
            ThreadPool.QueueUserWorkItem(
                InitialUpdateStrategy.Run,
                new InitialUpdateStrategy.Info(
                    tree, initialSizeToPrefetch, cacheMaxSize,
                    new UpdateFileCache(fileCache),
                    new UpdateFileDownloader(fileCache, downloaderThreadsCount, token)));
        }

        /// <summary>
        /// Returns true when the path can be used as a mount point, and false after telling the
        /// user why not.
        /// </summary>
        bool CleanDirectoryIfExistsAndEmpty(string wkName, string path)
        {
            // A missing directory needs no preparation.
            if (!Directory.Exists(path))
                return true;

            // When the parent path is null or empty the path is treated as the root of an existing
            // drive, which is refused.
            if (string.IsNullOrEmpty(PathHelper.GetParentPath(path, Path.DirectorySeparatorChar)))
            {
                LogAndShowGenericError(
                    Localization.Name.UnableToUseRootDirOfAlreadyExistingDrive, wkName, path);
                return false;
            }

            DirectoryInfo dirInfo = new DirectoryInfo(path);

            // A folder that cannot even be listed is deleted without checking its contents.
            if (IsBrokenDirectory(dirInfo))
                return TryDelete(wkName, dirInfo);

            // Two listings are made: folders first, then files.
            bool isDirectoryEmpty = !(dirInfo.GetDirectories().Any() || dirInfo.GetFiles().Any());
            if (isDirectoryEmpty)
                return TryDelete(wkName, dirInfo);

            // A non-empty folder is never deleted; it is moved to the first free "~movedN" name
            // and the user is told where.
            string dstPath = GetFreeDstDirectoryPath(path);

            bool result = TryDirectoryMove(path, dstPath);
            if (result)
            {
                LogAndShowInfo(
                    Localization.Name.NonEmptyDirectoryRenamedOnMountTitle,
                    Localization.Name.NonEmptyDirectoryRenamedOnMount,
                    path, dstPath);

                return true;
            }

            LogAndShowGenericError(
                Localization.Name.DirectoryExistsAndNotEmpty, wkName, path);
            return false;
        }

        /// <summary>
        /// Only DirectoryNotFoundException counts as broken; other exceptions propagate to the
        /// caller.
        /// </summary>
        static bool IsBrokenDirectory(DirectoryInfo dirInfo)
        {
            try
            {
                dirInfo.GetFiles();
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                // https://learn.microsoft.com/en-us/windows/win32/fileio/maximum-file-path-limitation
                // GetFiles throws DirectoryNotFoundException if there are pathnames that are too long to traverse.
                return true;
            }
        }

        /// <summary>
        /// Uses a non-recursive delete, so a folder that still holds entries throws, the error is
        /// shown and false is returned.
        /// </summary>
        bool TryDelete(string wkName, DirectoryInfo dirInfo)
        {
            try
            {
                dirInfo.Delete();
                return true;
            }
            catch (Exception ex)
            {
                LogAndShowGenericError(
                    Localization.Name.UnableToUseAlreadyExistingPathAsMountPoint,
                    wkName, dirInfo.FullName, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Tries suffixes from zero upward, for example "X:\wk~moved0", then "X:\wk~moved1" when
        /// that one exists.
        /// </summary>
        static string GetFreeDstDirectoryPath(string srcPath)
        {
            int i = 0;

            string result;
            do result = $"{srcPath}~moved{i++}";
            while (Directory.Exists(result));

            return result;
        }

        /// <summary>
        /// Failure is logged and reported as false; the caller then shows an error.
        /// </summary>
        static bool TryDirectoryMove(string sourceDirPath, string destinationDirPath)
        {
            try
            {
                Directory.Move(sourceDirPath, destinationDirPath);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Could not move non-empty directory '{0}' to '{1}' while trying to mount a workspace: {2}",
                    sourceDirPath, destinationDirPath, ex.Message);

                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Returns a letter with a colon and no separator, such as "z:", or null when every letter
        /// is taken.
        /// </summary>
        static string GetFreeDriveLetter()
        {
            DriveInfo[] allDrives = DriveInfo.GetDrives();

            // Walks from z down to d; a, b and c are never offered.
            for (char chr = 'z'; chr > 'c'; chr--)
            {
                string drive = string.Format(@"{0}:\", chr.ToString());
                bool isUsed = false;

                foreach (DriveInfo usedDrive in allDrives)
                {
                    // Drive names are compared in lower case against the "x:\" form, since the
                    // candidate letter is already lower case.
                    if (usedDrive.Name.ToLower() != drive)
                        continue;

                    isUsed = true;
                    break;
                }

                if (isUsed)
                    continue;

                // If Z and Y are in use, the result is "x:".
                return chr.ToString() + ":";
            }

            return null;
        }

        /// <summary>
        /// Logs the message at info level and shows it with its own localized title.
        /// </summary>
        void LogAndShowInfo(
            Localization.Name titleName,
            Localization.Name messageName,
            params string[] args)
        {
            Localization localization = Localization.Get();
            string title = localization.GetString(titleName);
            string message = localization.GetString(messageName, args);

            mLog.Info(message);
            mShowNotification.ShowInfo(title, message);
        }

        /// <summary>
        /// Errors always use the generic error title; only the message varies.
        /// </summary>
        void LogAndShowGenericError(Localization.Name messageName, params string[] args)
        {
            Localization localization = Localization.Get();
            string title = localization.GetString(Localization.Name.GenericErrorTitle);
            string message = localization.GetString(messageName, args);

            mLog.Error(message);
            mShowNotification.ShowError(title, message);
        }

        readonly PlasticAPI mPlasticApi;
        readonly string mStoragePath;
        readonly TimeSpan mWorkspaceContentAutoSavePeriod;
        readonly short mDownloadThreadsCount;
        readonly int mCacheMaxSizeInGb;
        readonly int mInitialSizeToPrefetchInGb;
        readonly int mUnityDebugPrintLevel;
        readonly int mMaxPredictedFiles;
        readonly Ml.TrainPredictionEngines mTrainPredictionEngines;
        readonly TimeSpan mDeletedWorkspaceStoragePeriod;
        readonly Ml.GenerateMlBindings mGenerateMlBindings;
        readonly IShowNotification mShowNotification;

        /// <summary>
        /// Static because the static helpers above log through it as well.
        /// </summary>
        static readonly ILog mLog = Codice.LogWrapper.LogManager.GetLogger(
            "BuildPlasticFsDrive");

        /// <summary>
        /// Passed to every FsRequestStats created here.
        /// </summary>
        const int MONITOR_STATS_INTERVAL_IN_SECS = 10;
    }
}
