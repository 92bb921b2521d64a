using System;

using Codice.LogWrapper;

using Fsp;

namespace PlasticFs.Writable.WinFsp
{
    /// <summary>
    /// Mounts a PlasticFileSystem through WinFsp and takes it down again, saving the workspace
    /// content a last time. It takes no lock of RunDynamicWorkspaces, which calls Stop while
    /// holding its own.
    /// </summary>
    internal class PlasticFileSystemHost
    {
        internal PlasticFileSystem PlasticFileSystem { get { return mPlasticFileSystem; } }

        internal PlasticFileSystemHost(
            PlasticFileSystem plasticFileSystem,
            FrequentlySaveWorkspaceContent frequentlySaveWorkspaceContent)
        {
            mPlasticFileSystem = plasticFileSystem;
            mFrequentlySaveWorkspaceContent = frequentlySaveWorkspaceContent;
        }

        /// <summary>
        /// WinFsp serves the volume from its own threads, so this returns once it is mounted.
        /// </summary>
        internal void Start(string mountPoint)
        {
            FileSystemHost host = new FileSystemHost(mPlasticFileSystem);

            int result = host.Mount(mountPoint);

            if (result < 0)
            {
                host.Dispose();
                throw new Exception(string.Format(
                    "Could not mount '{0}' (NTSTATUS 0x{1:X8}).", mountPoint, result));
            }

            mHost = host;
            mPlasticFileSystem.StartDownloader();

            mLog.InfoFormat("Mounted '{0}'", mountPoint);
        }

        internal void Stop()
        {
            lock (mStopLock)
            {
                if (mbStopped)
                    return;

                mbStopped = true;
            }

            if (mHost != null)
            {
                mHost.Unmount();
                mHost.Dispose();
            }

            mPlasticFileSystem.StopDownloadsAndUpdates();

            // Disposing saves the workspace content once more.
            mFrequentlySaveWorkspaceContent.Dispose();

            mLog.InfoFormat("Stopped '{0}'", mPlasticFileSystem.WorkspaceInfo.ClientPath);
        }

        readonly PlasticFileSystem mPlasticFileSystem;
        readonly FrequentlySaveWorkspaceContent mFrequentlySaveWorkspaceContent;
        readonly object mStopLock = new object();

        FileSystemHost mHost;
        bool mbStopped;

        static readonly ILog mLog = LogManager.GetLogger("PlasticFileSystemHost");
    }
}
