/*
 * Builds the in-memory model of a mounted workspace and the special control files that live inside
 * it. The presence of a saved "workspacecontent" file in the per-workspace storage folder decides
 * the route. If it exists, that file (or its backup) is deserialized and any missing status nodes
 * are patched in. Otherwise a tree is fetched through PlasticAPI for a tree spec and every special
 * node is created with one shared timestamp. Both routes then meet in a private Create, which
 * wraps each special node in a handler registered in VirtualFiles under that node's id and returns
 * everything in a Components bag.
 */
using System;
using System.IO;
using Codice;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

using PlasticFs.Writable;
using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.Tree;
using PlasticFs.Writable.Virtual;

namespace PlasticFs
{
    /// <summary>
    /// Stateless factory; apart from the logger it keeps no state between calls.
    /// </summary>
    static class BuildFileSystemComponents
    {
        /// <summary>
        /// Uses the last path segment as the workspace name, for example "C:\wks\game" gives
        /// "game"; a bare drive such as "X:" has no file name part, so it falls back to
        /// "dynamicWk".
        /// </summary>
        internal static string GetWorkspaceNameFromPath(string wkPath)
        {
            string wkName = Path.GetFileName(wkPath);
            return !string.IsNullOrEmpty(wkName) ? wkName : "dynamicWk";
        }

        /// <summary>
        /// Every workspace gets its own folder under the storage root, named from its id, for
        /// example storagePath\plasticfs-wk-&lt;guid&gt;; the same path is used when the storage is
        /// deleted later.
        /// </summary>
        internal static string GetWorkspaceStoragePath(string storagePath, Guid id)
        {
            return Path.Combine(storagePath, "plasticfs-wk-" + id.ToString());
        }

        /// <summary>
        /// Entry point for both mount routes; treeSpec is only used when no saved content exists
        /// for this workspace id.
        /// </summary>
        internal static Components Create(
            string treeSpec,
            PlasticAPI api,
            IShowNotification showNotification,
            Guid wkId,
            string storagePath,
            string wkPath,
            FileCache sharedCache,
            short downloaderThreadsCount,
            string fsName,
            FsRequestStats fsRequestStats,
            Ml.GenerateMlBindings generateMlBindings,
            Ml.TrainPredictionEngines trainPredictionEngines,
            int maxPredictedFiles,
            bool isProjectedFileSystem)
        {
            // An empty id would map every such workspace to the same storage folder, so a fresh id
            // is generated instead, which also means the load branch cannot find earlier content.
            if (wkId == Guid.Empty)
                wkId = Guid.NewGuid();

            // The content file lives inside the per-workspace storage folder, so its existence is
            // what separates a remount from a first mount.
            string workspaceCachePath =
                GetWorkspaceStoragePath(storagePath, wkId);
            string workspaceContentFilePath = Path.Combine(
                workspaceCachePath,
                "workspacecontent");

            // The workspace name comes from the mount path and not from any saved data.
            WorkspaceInfo wkInfo = new WorkspaceInfo(
                GetWorkspaceNameFromPath(wkPath), wkPath, wkId, WorkspaceInfo.Type.FileSystem);

            // Runs on every call, before the branch, so both the load and the create route run
            // after this registration.
            ClientHandlers.Register();

            // Only the main content file is checked here; if it is present but corrupt,
            // ReadWorkspaceContent falls back to the backup during loading.
            return File.Exists(workspaceContentFilePath) ?
                LoadExisting(
                    api,
                    showNotification,
                    wkInfo,
                    sharedCache,
                    downloaderThreadsCount,
                    workspaceCachePath,
                    workspaceContentFilePath,
                    fsName,
                    fsRequestStats,
                    generateMlBindings,
                    trainPredictionEngines,
                    maxPredictedFiles,
                    isProjectedFileSystem) :
                CreateNew(
                    treeSpec,
                    api,
                    showNotification,
                    wkInfo,
                    sharedCache,
                    downloaderThreadsCount,
                    workspaceCachePath,
                    workspaceContentFilePath,
                    fsName,
                    fsRequestStats,
                    generateMlBindings,
                    trainPredictionEngines,
                    maxPredictedFiles,
                    isProjectedFileSystem);
        }

        /// <summary>
        /// Rebuilds components from saved content and makes sure the nodes that the shared Create
        /// needs are present in the tree.
        /// </summary>
        static Components LoadExisting(
            PlasticAPI api,
            IShowNotification showNotification,
            WorkspaceInfo wkInfo,
            FileCache sharedCache,
            short downloaderThreadsCount,
            string workspaceCachePath,
            string workspaceContentFilePath,
            string fsName,
            FsRequestStats fsRequestStats,
            Ml.GenerateMlBindings generateMlBindings,
            Ml.TrainPredictionEngines trainPredictionEngines,
            int maxPredictedFiles,
            bool isProjectedFileSystem)
        {
            // Set by deserialization to the highest node id found in the saved file.
            uint maxNodeId;
            WorkspaceContent workspaceContent = ReadWorkspaceContent(
                wkInfo, workspaceContentFilePath, out maxNodeId);

            // Seeded before any node is added below, so the status nodes created here get their
            // ids after the saved tree's ids are known.
            NodeId.Init(maxNodeId);
            Node workspaceContentTree = workspaceContent.GetTree();

            // When the saved content carries no selector, one is rebuilt from the root node's
            // repository spec and the name of the branch its revision belongs to, as returned by
            // the API.
            if (workspaceContent.GetSelector() == null)
            {
                Node.Controlled nodeControlledInfo = workspaceContentTree.ControlledInfo;
                workspaceContent.SetSelector(PlasticAPI.Selector.BuildSelectorFromBranchName(
                    nodeControlledInfo.RepSpec,
                    api.GetBranchName(nodeControlledInfo.RepSpec, nodeControlledInfo.RevInfo.BranchId)));
            }

            // The name of the workspace config folder comes from client configuration, and it must
            // match a direct child of the root.
            string configDir = ClientConfig.Get().GetWkConfigDir();

            Node dotPlasticNode = workspaceContentTree.GetChildByName(configDir);
            // Without the config folder none of the special nodes can be found, so mounting stops
            // here.
            if (dotPlasticNode == null)
                throw new Exception(string.Format("The workspace '{0}' cannot be mounted because the {1} folder was not found.", wkInfo.ClientPath, configDir));

            // Projected file systems get neither the .status node nor the plasticworkspace status
            // node, and Create skips both of their handlers when they are null.
            Node dotStatusNode = isProjectedFileSystem ? null :
                workspaceContentTree.GetChildByName(".status");

            // These children are only looked up and never recreated here, so any of them can come
            // back null from the saved tree.
            Node plasticDynamicWkNode = dotPlasticNode.GetChildByName(
                "plastic.dynamic");

            Node plasticTreeNode = dotPlasticNode.GetChildByName(
                "plastic.wktree");
            Node plasticChangesNode = dotPlasticNode.GetChildByName(
                "plastic.changes");
            Node plasticWorkspaceNode = dotPlasticNode.GetChildByName(
                "plastic.workspace");
            Node plasticSelectorNode = dotPlasticNode.GetChildByName(
                "plastic.selector");
            Node plasticSetSelectorProgressNode = dotPlasticNode.GetChildByName(
                "plastic.setselectorprogress");

            // Null for projected file systems, mirroring what CreateNew does.
            Node plasticWorkspaceStatusNode = isProjectedFileSystem ? null :
                dotPlasticNode.GetChildByName(
                    "plastic.wkstatus");

            // The four vfs_* nodes, by contrast, are recreated with the current time when absent,
            // so content saved without them still mounts with them.
            Node plasticVfsStatusNode = dotPlasticNode.GetChildByName(
                "vfs_status");
            Node plasticVfsFilesStatusNode = dotPlasticNode.GetChildByName(
                "vfs_files_status");
            Node plasticVfsRequestStatsNode = dotPlasticNode.GetChildByName(
                "vfs_request_stats");
            Node plasticVfsDownloadFilesNode = dotPlasticNode.GetChildByName(
                "vfs_download_files");

            if (plasticVfsStatusNode == null)
                plasticVfsStatusNode = DotPlastic.AddPlasticVfsStatus(
                    dotPlasticNode, DateTime.Now);

            if (plasticVfsFilesStatusNode == null)
                plasticVfsFilesStatusNode = DotPlastic.AddPlasticVfsFilesStatus(
                    dotPlasticNode, DateTime.Now);

            if (plasticVfsRequestStatsNode == null)
                plasticVfsRequestStatsNode = DotPlastic.AddPlasticVfsRequestStats(
                    dotPlasticNode, DateTime.Now);

            if (plasticVfsDownloadFilesNode == null)
                plasticVfsDownloadFilesNode = DotPlastic.AddPlasticVfsDownloadFiles(
                    dotPlasticNode, DateTime.Now);

            // Loaded workspaces leave IsNewlyCreated false, which later shrinks the initial cache
            // budget.
            return Create(
                api,
                showNotification,
                wkInfo,
                sharedCache,
                downloaderThreadsCount,
                workspaceCachePath,
                workspaceContentFilePath,
                fsName,
                fsRequestStats,
                workspaceContent,
                dotPlasticNode,
                dotStatusNode,
                plasticDynamicWkNode,
                plasticTreeNode,
                plasticChangesNode,
                plasticWorkspaceNode,
                plasticSelectorNode,
                plasticWorkspaceStatusNode,
                plasticSetSelectorProgressNode,
                plasticVfsStatusNode,
                plasticVfsFilesStatusNode,
                plasticVfsRequestStatsNode,
                plasticVfsDownloadFilesNode,
                generateMlBindings,
                trainPredictionEngines,
                maxPredictedFiles);
        }

        /// <summary>
        /// Builds a brand new workspace from a tree spec; every node created here shares one
        /// timestamp.
        /// </summary>
        static Components CreateNew(
            string treeSpec,
            PlasticAPI api,
            IShowNotification showNotification,
            WorkspaceInfo wkInfo,
            FileCache sharedCache,
            short downloadThreadsCount,
            string workspaceCachePath,
            string workspaceContentFilePath,
            string fsName,
            FsRequestStats fsRequestStats,
            Ml.GenerateMlBindings generateMlBindings,
            Ml.TrainPredictionEngines trainPredictionEngines,
            int maxPredictedFiles,
            bool isProjectedFileSystem)
        {
            // Clears cached repository resolution before the tree spec is resolved below.
            RepositorySpecResolverProvider.Invalidate();

            // Taken once so the tree and all special nodes carry the same creation time.
            DateTime initialTime = DateTime.Now;

            RepositorySpec repSpec;
            // Turns the tree spec into the selector string stored with the workspace content.
            string urlSel = api.BuildSelectorFromTreeSpec(treeSpec, out repSpec);

            // Fetches the tree content from the root path "/" and converts it into the Node tree
            // that becomes the workspace root.
            TreeContent treeContent = api.GetTreeContentFromSpec(treeSpec, "/", true);
            Node rootNode = CreateWorkspaceContentFromTreeContent.Create(
                initialTime, treeContent, showNotification);

            // The content keeps the tree, the changeset it came from and the selector, which is
            // what LoadExisting later reads back.
            WorkspaceContent workspaceContent = new WorkspaceContent(
                rootNode,
                treeContent.ChangesetId,
                urlSel);

            // The config folder is added under the root first, since every special node below is
            // created as its child.
            Node dotPlasticNode = DotPlastic.Add(
                rootNode, ClientConfig.Get().GetWkConfigDir(), initialTime);
            // Skipped for projected file systems, so Create sees a null node and registers no
            // handler for it.
            Node dotStatusNode = isProjectedFileSystem ? null :
                DotStatus.Add(rootNode, initialTime);

            // Unlike in the load route, the selector progress node always exists for a new
            // workspace.
            Node plasticSetSelectorProgressNode = DotPlastic.AddPlasticSetSelectorProgress(
                dotPlasticNode, initialTime);

            Node plasticDynamicWkNode = DotPlastic.AddDynamicWorkspace(
                dotPlasticNode, initialTime);
            Node plasticTreeNode = DotPlastic.AddPlasticWkTree(
                dotPlasticNode, initialTime);
            Node plasticChangesNode = DotPlastic.AddPlasticWkChangesTree(
                dotPlasticNode, initialTime);
            Node plasticWorkspaceNode = DotPlastic.AddPlasticWorkspace(
                dotPlasticNode, initialTime);
            Node plasticSelectorNode = DotPlastic.AddPlasticSelector(
                dotPlasticNode, initialTime);

            // Also skipped for projected file systems.
            Node plasticWorkspaceStatusNode = isProjectedFileSystem ? null :
                DotPlastic.AddPlasticWorkspaceStatus(dotPlasticNode, initialTime);

            Node plasticVfsStatusNode = DotPlastic.AddPlasticVfsStatus(
                dotPlasticNode, initialTime);
            Node plasticVfsFilesStatusNode = DotPlastic.AddPlasticVfsFilesStatus(
                dotPlasticNode, initialTime);
            Node plasticVfsRequestStatsNode = DotPlastic.AddPlasticVfsRequestStats(
                dotPlasticNode, initialTime);
            Node plasticVfsDownloadFilesNode = DotPlastic.AddPlasticVfsDownloadFiles(
                dotPlasticNode, initialTime);

            // The shared Create builds the handlers; the only difference from the load route is
            // the flag set afterwards.
            Components result = Create(
                api,
                showNotification,
                wkInfo,
                sharedCache,
                downloadThreadsCount,
                workspaceCachePath,
                workspaceContentFilePath,
                fsName,
                fsRequestStats,
                workspaceContent,
                dotPlasticNode,
                dotStatusNode,
                plasticDynamicWkNode,
                plasticTreeNode,
                plasticChangesNode,
                plasticWorkspaceNode,
                plasticSelectorNode,
                plasticWorkspaceStatusNode,
                plasticSetSelectorProgressNode,
                plasticVfsStatusNode,
                plasticVfsFilesStatusNode,
                plasticVfsRequestStatsNode,
                plasticVfsDownloadFilesNode,
                generateMlBindings,
                trainPredictionEngines,
                maxPredictedFiles);

            // This flag is what lets LaunchInitialUpdateStrategy keep the full cache size for a
            // first mount.
            result.IsNewlyCreated = true;
            return result;
        }

        /// <summary>
        /// Wires every special node to its handler in one VirtualFiles registry keyed by node id,
        /// and bundles the results.
        /// </summary>
        static Components Create(
            PlasticAPI api,
            IShowNotification showNotification,
            WorkspaceInfo wkInfo,
            FileCache sharedCache,
            short downloaderThreadsCount,
            string workspaceCachePath,
            string workspaceContentFilePath,
            string fsName,
            FsRequestStats fsRequestStats,
            WorkspaceContent workspaceContent,
            Node dotPlasticNode,
            Node dotStatusNode,
            Node plasticDynamicWkNode,
            Node plasticWkTreeNode,
            Node plasticWkChangesTreeNode,
            Node plasticWorkspaceNode,
            Node plasticSelectorNode,
            Node plasticWorkspaceStatusNode,
            Node plasticSetSelectorProgressNode,
            Node plasticVfsNode,
            Node plasticVfsFilesNode,
            Node plasticVfsRequestStatsNode,
            Node plasticVfsDownloadFilesNode,
            Ml.GenerateMlBindings generateMlBindings,
            Ml.TrainPredictionEngines trainPredictionEngines,
            int maxPredictedFiles)
        {
            // Local files are kept under the workspace storage folder and shared by all handlers
            // built below.
            WorkspaceLocalFiles wkLocalFiles= WorkspaceLocalFiles.Build(workspaceCachePath);
            Node workspaceContentTree = workspaceContent.GetTree();

            // Registry filled below; several handlers receive this same instance while it is still
            // being filled.
            VirtualFiles virtualFiles = new VirtualFiles();

            // The root node's controlled info supplies the repository spec and repository id used
            // by the optional services.
            Node.Controlled rootNodeControllInfo = workspaceContent.GetTree().ControlledInfo;

            // Stays null when no bindings generator is given, and that null is passed on to the
            // status handlers and to Components.
            RecordItemAccess recordItemAccess = null;

            if (generateMlBindings != null)
            {
                recordItemAccess =
                    new RecordItemAccess(rootNodeControllInfo.RepSpec, rootNodeControllInfo.RevInfo.RepId);

                generateMlBindings.AddRecordItemAccess(recordItemAccess);
            }

            // The repository is registered only when a training service is present.
            if (trainPredictionEngines != null)
            {
                trainPredictionEngines.AddRepository(
                    rootNodeControllInfo.RepSpec,
                    rootNodeControllInfo.RevInfo.RepId);
            }

            // Always built, even when both optional services are null; it is later exposed as the
            // cache downloader.
            Ml.MlFileDownloader mlDownloader = new Ml.MlFileDownloader(
                workspaceContent,
                sharedCache,
                rootNodeControllInfo.RepSpec,
                rootNodeControllInfo.RevInfo.RepId,
                api,
                trainPredictionEngines,
                maxPredictedFiles,
                downloaderThreadsCount);

            // Null in the projected case, so no handler is registered for .status.
            if (dotStatusNode != null)
            {
                virtualFiles.Add(dotStatusNode.GetNodeId(), new DotStatus(
                    dotStatusNode,
                    dotPlasticNode,
                    wkInfo.ClientPath,
                    workspaceContent,
                    wkLocalFiles,
                    virtualFiles,
                    sharedCache,
                    mlDownloader,
                    fsRequestStats,
                    recordItemAccess,
                    showNotification));
            }

            // The file system name passed in (for example "winfsp") is handed to this handler.
            virtualFiles.Add(
                plasticDynamicWkNode.GetNodeId(),
                new PlasticDynamic(plasticDynamicWkNode, fsName, wkLocalFiles));

            // Kept in a local as well as registered, because Components exposes it directly.
            PlasticWkTree plasticWkTree = new PlasticWkTree(
                plasticWkTreeNode,
                wkInfo,
                workspaceContent,
                wkLocalFiles,
                FlexibleBufferPool.Shared);

            virtualFiles.Add(plasticWkTreeNode.GetNodeId(), plasticWkTree);

            // Gets its own LocalItemIdSequencer, not shared with any other handler here.
            PlasticWkChangesTree plasticWkChangesTree = new PlasticWkChangesTree(
                plasticWkChangesTreeNode,
                wkInfo,
                workspaceContent,
                wkLocalFiles,
                new LocalItemIdSequencer());

            virtualFiles.Add(plasticWkChangesTreeNode.GetNodeId(), plasticWkChangesTree);

            virtualFiles.Add(
                plasticWorkspaceNode.GetNodeId(),
                new PlasticWorkspace(plasticWorkspaceNode, wkInfo.Id, wkInfo.Name, wkLocalFiles));

            // Registered only for non-projected file systems.
            if (plasticWorkspaceStatusNode != null)
            {
                virtualFiles.Add(plasticWorkspaceStatusNode.GetNodeId(), new PlasticWorkspaceStatus(
                    plasticWorkspaceStatusNode,
                    dotPlasticNode,
                    wkInfo.ClientPath,
                    workspaceContent,
                    wkLocalFiles,
                    virtualFiles,
                    sharedCache,
                    mlDownloader,
                    fsRequestStats,
                    recordItemAccess,
                    showNotification));
            }

            // Stays null when a loaded workspace has no progress node, and the selector handler
            // then receives null.
            PlasticSetSelectorProgress plasticSetSelectorProgress = null;

            if (plasticSetSelectorProgressNode != null)
            {
                plasticSetSelectorProgress = new PlasticSetSelectorProgress(
                    plasticSetSelectorProgressNode,
                    wkLocalFiles);

                virtualFiles.Add(
                    plasticSetSelectorProgressNode.GetNodeId(),
                    plasticSetSelectorProgress);
            }

            // The selector handler starts from the selector stored in the workspace content, which
            // LoadExisting fills in when it was missing.
            PlasticSelector plasticSelector = new PlasticSelector(
                plasticSelectorNode,
                dotPlasticNode,
                workspaceContent.GetSelector(),
                workspaceContent,
                wkLocalFiles,
                plasticSetSelectorProgress,
                showNotification);

            virtualFiles.Add(plasticSelectorNode.GetNodeId(), plasticSelector);

            // Both vfs status handlers look at the whole tree and the registry itself.
            virtualFiles.Add(
                plasticVfsNode.GetNodeId(),
                new PlasticVfsStatus(plasticVfsNode, workspaceContentTree, virtualFiles, sharedCache, wkLocalFiles));

            virtualFiles.Add(
                plasticVfsFilesNode.GetNodeId(),
                new PlasticVfsFilesStatus(plasticVfsFilesNode, workspaceContentTree, virtualFiles, sharedCache, wkLocalFiles));

            virtualFiles.Add(
                plasticVfsRequestStatsNode.GetNodeId(),
                new PlasticVfsRequestStats(plasticVfsRequestStatsNode, fsRequestStats, wkLocalFiles));

            virtualFiles.Add(
                plasticVfsDownloadFilesNode.GetNodeId(),
                new PlasticVfsDownloadFiles(
                    plasticVfsDownloadFilesNode, workspaceContent, sharedCache, wkLocalFiles));

            // IsNewlyCreated is left at its default false; only CreateNew sets it.
            return new Components()
            {
                WorkspaceInfo = wkInfo,
                WorkspaceContent = workspaceContent,
                WorkspaceContentFilePath = workspaceContentFilePath,
                PlasticApi = api,
                WkLocalFiles = wkLocalFiles,
                VirtualFiles = virtualFiles,
                WkTree = plasticWkTree,
                WkChangesTree = plasticWkChangesTree,
                PlasticSelector = plasticSelector,
                PlasticSetSelectorProgress = plasticSetSelectorProgress,
                RecordItemAccess = recordItemAccess,
                CacheFileDownloader = mlDownloader
            };
        }

        /// <summary>
        /// Reads the main content file and falls back to its backup; maxNodeId comes from whichever
        /// file is read successfully.
        /// </summary>
        static WorkspaceContent ReadWorkspaceContent(
            WorkspaceInfo wkInfo, string wkContentFilePath, out uint maxNodeId)
        {
            string backupFile;

            try
            {
                return ReadWorkspaceContentFromFile(wkInfo, wkContentFilePath, out maxNodeId);
            }
            catch (Exception ex)
            {
                // The failure is logged before any fallback, so the log records a corrupt main
                // file even when the backup loads.
                mLog.ErrorFormat("Could not deserialize workspace content file '{0}': {1}",
                    wkContentFilePath, ex.Message);

                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                // The backup path is derived from the main file path by
                // FrequentlySaveWorkspaceContent.
                backupFile = FrequentlySaveWorkspaceContent.
                    GetWorkspaceContentBackupFile(wkContentFilePath);
                // With no backup the original exception is rethrown with its stack trace intact.
                if (!File.Exists(backupFile))
                    throw;
            }

            // Reached only after the main file failed; an exception from the backup propagates to
            // the caller.
            return ReadWorkspaceContentFromFile(wkInfo, backupFile, out maxNodeId);
        }

        static WorkspaceContent ReadWorkspaceContentFromFile(
            WorkspaceInfo wkInfo, string workspaceContentFilePath, out uint maxNodeId)
        {
            // FileMode.Open throws when the file is missing; the stream is disposed as soon as
            // deserialization returns.
            using (FileStream fs = new FileStream(workspaceContentFilePath,
                FileMode.Open, FileAccess.Read))
            {
                return DeserializeWorkspaceContent.Deserialize(wkInfo, fs, out maxNodeId);
            }
        }

        static Guid ConvertLastGuidByteTo(Guid id, byte val)
        {
            byte[] byteArray = id.ToByteArray();
            byteArray[byteArray.Length - 1] = val;
            return new Guid(byteArray);
        }

        /// <summary>
        /// Shared by all static methods here.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("plasticfs");

        /// <summary>
        /// Plain holder passed from this factory to the drive builder, which copies its fields into
        /// the file system.
        /// </summary>
        internal class Components
        {
            internal WorkspaceInfo WorkspaceInfo;
            internal WorkspaceContent WorkspaceContent;
            /// <summary>
            /// Path of the main content file, used later by the periodic saver.
            /// </summary>
            internal string WorkspaceContentFilePath;
            internal PlasticAPI PlasticApi;
            internal WorkspaceLocalFiles WkLocalFiles;
            internal VirtualFiles VirtualFiles;
            internal PlasticWkTree WkTree;
            internal PlasticWkChangesTree WkChangesTree;
            internal PlasticSelector PlasticSelector;
            /// <summary>
            /// Null when a loaded workspace lacks the progress node.
            /// </summary>
            internal PlasticSetSelectorProgress PlasticSetSelectorProgress;
            /// <summary>
            /// Null when no bindings generator was supplied.
            /// </summary>
            internal RecordItemAccess RecordItemAccess;
            /// <summary>
            /// Holds the downloader built in Create, exposed through the FileCache.IFileDownloader
            /// interface.
            /// </summary>
            internal FileCache.IFileDownloader CacheFileDownloader;
            /// <summary>
            /// True only for workspaces built by CreateNew.
            /// </summary>
            internal bool IsNewlyCreated;
        }
    }
}
