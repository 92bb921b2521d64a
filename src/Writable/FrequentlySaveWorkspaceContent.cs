/*
 * Periodically writes the workspace content to a file whenever its version has moved past the last
 * saved one, and saves once more on dispose. The timer callback and Dispose share a private
 * monitor lock, so at most one save runs at a time. Both take the workspace read lock before the
 * save lock, so writers cannot change the content mid-save and the lock order stays the same. Each
 * save writes a temporary file, keeps the previous file as a backup, and then moves the new file
 * into place.
 */
using System;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable
{
    internal class FrequentlySaveWorkspaceContent : IDisposable
    {
        private FrequentlySaveWorkspaceContent(
            WorkspaceContent workspaceContent,
            string workspaceContentFilePath,
            int currentVersion,
            TimeSpan autoSavePeriod)
        {
            mWorkspaceContent = workspaceContent;
            mWorkspaceContentFilePath = workspaceContentFilePath;

            // Starting from the current version means an unchanged workspace is not written on the
            // first tick.
            mSavedVersion = currentVersion;

            // The first tick fires after one period and then repeats every period.
            mFrequentlySaveTimer = new Timer(
                FrequentlySave, null, autoSavePeriod, autoSavePeriod);
        }

        internal static FrequentlySaveWorkspaceContent Build(
            WorkspaceContent workspaceContent,
            string workspaceContentFilePath,
            TimeSpan autoSavePeriod)
        {
            return new FrequentlySaveWorkspaceContent(
                workspaceContent,
                workspaceContentFilePath,
                workspaceContent.GetVersion(),
                autoSavePeriod);
        }

        internal static string GetWorkspaceContentBackupFile(string workspaceContentFilePath)
        {
            return workspaceContentFilePath + ".backup";
        }

        public void Dispose()
        {
            // Stopping the timer does not wait for a callback already running, and that callback
            // may still hold the save lock, hence the long wait below. Either timeout throws.
            // Otherwise the save is written even if the version is unchanged.
            mFrequentlySaveTimer.Dispose();

            if (!mWorkspaceContent.ReaderWriterLock.TryEnterReadLock(
                WAIT_TO_GET_LOCK_ON_DISPOSE_MS))
            {
                throw new Exception(
                    "Workspace is locked so it cannot be saved.");
            }

            try
            {
                bool lockTaken = false;
                try
                {
                    Monitor.TryEnter(mSaveLock,
                        WAIT_TO_GET_LOCK_ON_DISPOSE_MS,
                        ref lockTaken);

                    if (!lockTaken)
                    {
                        throw new Exception(
                            "Save workspace cannot be done because " +
                            "another save is in progress.");
                    }

                    Save(mWorkspaceContent, mWorkspaceContentFilePath);
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(mSaveLock);
                }
            }
            finally
            {
                mWorkspaceContent.ReaderWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Checks the version under the save lock alone first, so an unchanged workspace never
        /// waits for the read lock. It checks again under both locks because the version can move
        /// in between.
        /// </summary>
        void FrequentlySave(object state)
        {
            try
            {
                bool lockTaken = false;
                try
                {
                    Monitor.TryEnter(mSaveLock,
                        WAIT_TO_GET_LOCK_MS,
                        ref lockTaken);

                    if (!lockTaken)
                    {
                        mLog.Debug(
                            "Skip auto-save because another save is in progress.");
                        return;
                    }

                    if (mWorkspaceContent.GetVersion() == mSavedVersion)
                        return;
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(mSaveLock);
                }

                if (!mWorkspaceContent.ReaderWriterLock.TryEnterReadLock(
                    WAIT_TO_GET_LOCK_MS))
                {
                    mLog.Debug(
                        "Skip frequently save because the workspace is busy.");
                    return;
                }

                try
                {
                    lockTaken = false;
                    try
                    {
                        Monitor.TryEnter(mSaveLock,
                            WAIT_TO_GET_LOCK_MS,
                            ref lockTaken);

                        if (!lockTaken)
                        {
                            mLog.Debug(
                                "Skip frequently save because another save is in progress.");

                            return;
                        }

                        int newCurentVersion = mWorkspaceContent.GetVersion();
                        if (newCurentVersion == mSavedVersion)
                        {
                            // Nothing changed from last save
                            return;
                        }

                        Save(mWorkspaceContent, mWorkspaceContentFilePath);

                        // Stores the version read before serializing. A bump made meanwhile, which
                        // ChangeSelector does outside its write lock, leaves the versions unequal
                        // and causes another save on the next tick.
                        mSavedVersion = newCurentVersion;
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(mSaveLock);
                    }
                }
                finally
                {
                    mWorkspaceContent.ReaderWriterLock.ExitReadLock();
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed so no exception escapes the timer callback.
                mLog.Info("Frequently save failed. Error:" + e.Message);
            }
        }

        /// <summary>
        /// For content.dat this writes content.dat.tmp, deletes content.dat.backup, renames
        /// content.dat to content.dat.backup, and renames the temp file to content.dat. On the
        /// first save no backup is made.
        /// </summary>
        static void Save(
            WorkspaceContent workspaceContent,
            string workspaceContentFilePath)
        {
            // FileMode.Create truncates any temp file left from an earlier attempt.
            string newFilePath = workspaceContentFilePath + ".tmp";
            using (FileStream fs = new FileStream(
                newFilePath, FileMode.Create, FileAccess.Write))
            {
                SerializeWorkspaceContent.Serialize(fs, workspaceContent);
            }

            string oldFilePath = GetWorkspaceContentBackupFile(
                workspaceContentFilePath);

            if (File.Exists(workspaceContentFilePath))
            {
                if (File.Exists(oldFilePath))
                    File.Delete(oldFilePath);

                // Move the original content file to the temp (overwrite the old one)
                if (File.Exists(workspaceContentFilePath))
                    File.Move(workspaceContentFilePath, oldFilePath);
            }

            // Move the new temp content file to the original content file
            File.Move(newFilePath, workspaceContentFilePath);
        }

        /// <summary>
        /// Five minutes for the final save on dispose, and ten seconds for periodic attempts, which
        /// simply skip on timeout.
        /// </summary>
        const int WAIT_TO_GET_LOCK_ON_DISPOSE_MS = 300000;
        const int WAIT_TO_GET_LOCK_MS = 10000;

        readonly object mSaveLock = new object();
        readonly WorkspaceContent mWorkspaceContent;
        readonly string mWorkspaceContentFilePath;
        readonly Timer mFrequentlySaveTimer;

        /// <summary>
        /// Read and written only while holding mSaveLock.
        /// </summary>
        int mSavedVersion;

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
