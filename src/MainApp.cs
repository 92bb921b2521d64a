/*
 * Starts the tray application. Main prepares the tray, logging and the WinFSP driver, sets up
 * optional event tracking with a heartbeat, then parses the arguments and configuration and hands
 * them to RunPlasticFs. RunPlasticFs resolves the storage, cache and prediction paths and
 * optionally starts the ML helpers. It then builds the drive builder and file cache and starts the
 * workspaces in single-workspace or auto mode before calling RunTrayApplication.Run. Each setup
 * failure it detects returns false, which Main turns into exit code 1; success gives 0.
 */
using PlasticFs.Gui;
using PlasticFs.Install;
using PlasticFs.Ml;
using PlasticFs.Writable.SharedCache;

using System;
using System.IO;

namespace PlasticFs
{
    internal class MainApp
    {
        /// <summary>
        /// Driver setup runs before the arguments or configuration are read, so it happens whatever
        /// they contain.
        /// </summary>
        [STAThread]
        static int Main(string[] argArray)
        {
            RunTrayApplication.Initialize();

            // Null selects the default log config file, which is resolved next to the executable.
            ConfigureLogging(null);

            InstallOrUpgradeWinFsp.IfNeeded();

            // A disabled mount point manager that cannot be enabled only produces a warning;
            // startup continues.
            if (!WinFspUseMountPointManager.IsEnabled())
            {
                if (!WinFspUseMountPointManager.TryEnable())
                {
                    ErrorForm.ShowWarning(Localization.Get().GetString(
                        Localization.Name.WinFspMountPointManagerIsDisabled));
                }
            }

            // The scheduler may be null. The heartbeat is started, and later stopped along with
            // the event flush, only when it is not.
            CodiceApp.EventTracking.EventSenderScheduler scheduler = Codice.Client.Common.EventTracking.EventTracking.Configure(
                 new Codice.Client.Common.WebApi.PlasticWebRestApi(
                    Codice.Client.Common.WebApi.PlasticWebApiUris.BuildDefault()),
                Codice.Client.Common.EventTracking.ApplicationIdentifier.PlasticFsLinkService,
                CodiceApp.EventTracking.EventPlatform.DotNetCore);

            PingEventLoop heartbeat = new PingEventLoop();

            try
            {
                if (scheduler != null)
                {
                    heartbeat.Start();
                }

                CommandLineArgs cmdArgs = CommandLineArgs.ParseCommandLineArgs(argArray);

                PlasticFsConfiguration config = PlasticFsConfiguration.Load(
                    argArray, cmdArgs.PlasticFsConf);

                // true maps to exit code 0 and false to 1. An exception propagates after the
                // finally block has run.
                return RunPlasticFs(cmdArgs, config) ? 0 : 1;
            }
            finally
            {
                // Same null check as before Start, so Stop only runs on a heartbeat that was
                // started.
                if (scheduler != null)
                {
                    heartbeat.Stop();
                    scheduler.EndAndSendEvents();
                }
            }
        }

        /// <summary>
        /// Returns false when the API, the file cache or the single workspace fails to start.
        /// Otherwise returns true once RunTrayApplication.Run returns.
        /// </summary>
        private static bool RunPlasticFs(
            CommandLineArgs cmdArgs,
            PlasticFsConfiguration config)
        {
            var notification = new ShowNotification();

            if(cmdArgs.InstallShortcutOnStartupPrograms)
            {
                InstallPlasticFS.ForUserLogin(notification);
            }

            // An empty or null setting falls back to GetDefaultCacheBasePath. A set value is made
            // absolute, so a relative path resolves against the current directory.
            string storageBasePath = string.IsNullOrEmpty(config.StorageBasePath) ?
                GetDefaultCacheBasePath() :
                Path.GetFullPath(config.StorageBasePath);

            if (config.EnableDefenderExclusions && !Directory.Exists(storageBasePath))
            {
                // NOTE: We only check for existing storageBasePath (which underestimates the number of times PlasticFS
                // was opened, if the workspaces are always fully cached). Consider storing somewhere else if you need
                // better guarantees that PlasticFS was never launched before.
                ExcludeFromRtp.AddFirstRunExclusions(Environment.ProcessPath, storageBasePath, notification);
            }

            PlasticAPI plasticApi = InitPlasticApi(cmdArgs.ClientConf);
            if (plasticApi == null)
                return false;

            // Defaults to a subfolder of storageBasePath. It is resolved before sizing because
            // CacheMaxSizeInGb inspects the drive of this path.
            string cachePath = string.IsNullOrEmpty(config.SharedCacheBasePath) ?
                Path.Combine(storageBasePath, SHARED_CACHE_DIR) :
                Path.GetFullPath(config.SharedCacheBasePath);

            int cacheMaxSizeInGb = CacheMaxSizeInGb(config.CacheMaxSizeInGb, cachePath);

            string predictiveDownloadBasePath = string.IsNullOrEmpty(config.PredictiveDownloadBasePath) ?
                Path.Combine(storageBasePath, PREDICTIVE_DOWNLOAD_DIR) :
                Path.GetFullPath(config.PredictiveDownloadBasePath);

            // bindingsPath is computed even when bindings are off. In that case generateBindings
            // stays null and is still passed to BuildPlasticFsDrive and RunDynamicWorkspaces.
            string bindingsPath = Path.Combine(predictiveDownloadBasePath, "bindings");
            GenerateMlBindings generateBindings = null;
            if (config.GenerateAccessBindings)
            {
                generateBindings = new GenerateMlBindings(
                    bindingsPath,
                    config.CorrelatedAccessThreshold,
                    config.AccessBindingsBuildPeriod
                    );
                generateBindings.Start();
            }

            // When prediction is off, this stays null and is passed on as is. When it is on, the
            // engines are only constructed here, with a five-second evaluation delay.
            TrainPredictionEngines trainEngines = null;
            if (config.EnablePredictiveDownload)
            {
                string enginesPath = Path.Combine(predictiveDownloadBasePath, "models");
                TimeSpan evalModelsDelay = TimeSpan.FromSeconds(5);
                trainEngines = new TrainPredictionEngines(
                    enginesPath,
                    evalModelsDelay,
                    config.EvaluateModelsPeriod,
                    config.ModelExpirationTime
                    );
            }

            var buildPlasticFsDrive = new BuildPlasticFsDrive(
                plasticApi,
                Path.Combine(storageBasePath, WORKSPACE_STORAGE_DIR),
                config.WorkspaceContentAutoSavePeriod,
                config.DownloadThreadsCount,
                cacheMaxSizeInGb,
                config.InitialSizeToDownloadInGb,
                cmdArgs.UnityDebugPrintLevel,
                config.DeletedWorkspaceStoragePeriod,
                generateBindings,
                trainEngines,
                config.MaxPredictedFiles,
                notification);

            // If the cache cannot be built, startup stops with false.
            if (!FileCache.TryBuild(
                    cachePath,
                    cacheMaxSizeInGb,
                    config.CacheFreePercentageIfTooBig,
                    config.CacheAutoSavePeriod,
                    config.CacheSizeLimitCleanPeriod,
                    config.CacheOutOfDiskCleanPeriod,
                    config.CacheRebuildFromDiskPeriod,
                    notification,
                    out FileCache fileCache))
                return false;

            var runWks = new RunDynamicWorkspaces(
                fileCache,
                buildPlasticFsDrive,
                generateBindings,
                trainEngines,
                config.EnableDefenderExclusions,
                notification);

            // Single-workspace mode takes its spec, id and drive from the command line and skips
            // the workspaces file.
            if (cmdArgs.IsSingleWorkspaceMode)
            {
                if (!runWks.StartForSingleWorkpsaceMode(
                        cmdArgs.Spec,
                        cmdArgs.WorkspaceId,
                        cmdArgs.Drive))
                    return false;

                RunTrayApplication.Run(runWks, notification);
                return true;
            }

            // File.Exists is false for null, empty or missing paths, so each of these falls back
            // to plastic.workspaces in the config location.
            string storageFilePath = File.Exists(cmdArgs.PlasticWorkspacesFilePath) ?
                cmdArgs.PlasticWorkspacesFilePath :
                Codice.Utils.ConfigFileLocation.GetConfigFilePath("plastic.workspaces");

            string wkToDelete = Path.Combine(storageBasePath, DYNAMIC_WK_TO_DELETE_FILE);

            // Receives the workspaces file, the to-delete file under storageBasePath and a
            // half-second interval.
            runWks.StartForAutoMode(
                storageFilePath,
                wkToDelete,
                TimeSpan.FromSeconds(0.5),
                notification);

            RunTrayApplication.Run(runWks, notification);

            return true;
        }

        private static void ConfigureLogging(string file)
        {
            if (file is null)
                file = "plasticfs.log.conf";
            // The file name is combined with the executable's directory, not the current
            // directory.
            Codice.LogWrapper.Configurator.ConfigureAndWatch(Path.Combine(Path.GetDirectoryName(Environment.ProcessPath), file));
        }

        /// <summary>
        /// Any exception from construction or Init is written to stderr and turned into null, which
        /// the caller treats as failure.
        /// </summary>
        private static PlasticAPI InitPlasticApi(string clientConf)
        {
            try
            {
                PlasticAPI plasticApi = new PlasticAPI(clientConf);
                plasticApi.Init();
                return plasticApi;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// A positive requested size wins as is. Zero or a negative value picks a size from the
        /// total size of the drive DriveInfo resolves for the cache path.
        /// </summary>
        private static int CacheMaxSizeInGb(int requestedMaxSizeInGb, string sharedCachePath)
        {
            if (requestedMaxSizeInGb > 0)
                return requestedMaxSizeInGb;

            var diskInfo = new DriveInfo(sharedCachePath);

            long totalSizeInBytes = diskInfo.TotalSize;

            if (totalSizeInBytes < FILL_CACHE_DRIVE_200GB)
            {
                // Dividing bytes by 10 GiB gives a tenth of the drive in GiB, rounded down: a 120
                // GiB drive gives 12.
                int tenPercentInGb = (int)(totalSizeInBytes / FILL_CACHE_DRIVE_10GB);

                // Drives under 10 GiB give 0, so 1 is the minimum.
                if (tenPercentInGb != 0)
                    return tenPercentInGb;

                return 1;
            }

            // Drives from 200 GiB up to just under 500 GiB get 25; 500 GiB and above get 50.
            if (totalSizeInBytes < FILL_CACHE_DRIVE_500GB)
                return 25;

            return 50;
        }

        /// <summary>
        /// Prefers an existing storage folder next to the executable and otherwise uses the user
        /// config folder. The folder is not created here.
        /// </summary>
        private static string GetDefaultCacheBasePath()
        {
            string binaryDir = Path.GetDirectoryName(Environment.ProcessPath);

            string oldStorageDir = Path.Combine(binaryDir, STORAGE_DIR);

            if (Directory.Exists(oldStorageDir))
                return oldStorageDir;

            return Path.Combine(Codice.Utils.UserConfigFolder.GetFolder(), STORAGE_DIR);
        }

        const string STORAGE_DIR = "plasticfs-storage";
        const string SHARED_CACHE_DIR = "plasticfs-shared-cache";
        const string PREDICTIVE_DOWNLOAD_DIR = "plasticfs-predictive-download";
        const string WORKSPACE_STORAGE_DIR = "plasticfs-workspace-storage";
        const string DYNAMIC_WK_TO_DELETE_FILE = "dynamic-wk-to-delete.conf";
        /// <summary>
        /// Byte counts in binary units. These are thresholds on the drive's total size, not cache
        /// sizes.
        /// </summary>
        const long FILL_CACHE_DRIVE_10GB = 10L * 1024L * 1024L * 1024L; //10737418240
        const long FILL_CACHE_DRIVE_200GB = 200L * 1024L * 1024L * 1024L; // 214748364800
        const long FILL_CACHE_DRIVE_500GB = 500L * 1024L * 1024L * 1024L; // 536870912000
    }
}
