using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.PlasticCacheServer;
using Codice.LogWrapper;

namespace PlasticFs.Ml
{
    /// <summary>
    /// Bindings are strongly related files, that is, they are usually read together. A good indicator of
    /// strongly relation is that they are usually read in a very short timespan.
    /// For ex: Say that there are two files (file1 and file2) that are not P2PReady, and every time you 
    /// read file2 you read shortly after you read file1, then it is evident that if we download file1 we
    /// can predict that file2 should be part of our access pattern, and hence we trigger a download of file2
    /// as well.
    /// 
    /// The processing is done this way:
    /// 1) When a record is loaded, each record is processed to generate an instance of <see cref="BindedItemsCollection"/>
    /// 2) This instance is then serialized and uploaded to the server in chunks less than 4MB in size
    /// 3) Once upload is successful the files are consumed. Each local prediction will download bindings of
    /// items that are new to it
    /// 
    /// The assumption here is that if a file2 was ready when user2 was using it, then most likely when user1
    /// hits file1 he/she will also end up hitting file2 (or vice versa)		
    /// </summary>
    internal class GenerateMlBindings
    {
        /// <summary>
        /// The correlation window decides both which reads pair up and how long a repository must
        /// be idle before its records are processed.
        /// </summary>
        internal GenerateMlBindings(
            string baseDataPath,
            TimeSpan maxTimeToCorrelateFileAccesses,
            TimeSpan sleepBetweenWorkloads)
        {
            mBaseDataPath = baseDataPath;
            mMaxTimeToCorrelateFileAccesses = maxTimeToCorrelateFileAccesses;
            mSleepBetweenWorkloads = sleepBetweenWorkloads;
            mWorkspacesRecordItemAccess = new List<Writable.RecordItemAccess>();
        }

        internal void AddRecordItemAccess(Writable.RecordItemAccess recordItemAccess)
        {
            SafeAddToCollection(mWorkspacesRecordItemAccess, recordItemAccess);
        }

        internal void Start()
        {
            mThread = new Thread(ThreadLoop);
            mThread.IsBackground = true;
            mThread.Name = "GenerateMlBindings";
            mThread.Start();
        }

        /// <summary>
        /// Pulse wakes the worker from its wait at once; Join then waits for the final pass, which
        /// runs even if the repository is still being read.
        /// </summary>
        internal void Stop()
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                // Must be called inside the lock so the worker cannot miss the signal between
                // checking the flag and waiting.
                System.Threading.Monitor.Pulse(mSyncLock);
            }

            mThread.Join();
            mThread = null;
        }

        void ThreadLoop()
        {
            while (!IsFinished())
            {
                try
                {
                    // Errors are logged and the loop keeps running, so a single failing pass does
                    // not stop the worker.
                    GenerateBindings(false);

                    // To skip the idle period when the thread is signalled to stop.
                    if (IsFinished())
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "There was an error generating bindings: {0}", ex.Message);
                    mLog.DebugFormat(
                        "StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                }

                SleepUntilNextWorkload();
            }

            // One last pass on exit with the idle check turned off, so records still pending are
            // not lost.
            try
            {
                GenerateBindings(true);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error generating bindings on application exit: {0}", 
                    ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        bool IsFinished()
        {
            lock (mSyncLock)
            {
                return mbIsFinished;
            }
        }

        void SleepUntilNextWorkload()
        {
            lock (mSyncLock)
            {
                // Waits for the sleep period unless Stop pulses first, or has already set the
                // flag.
                if (!mbIsFinished)
                    System.Threading.Monitor.Wait(mSyncLock, mSleepBetweenWorkloads);
            }
        }

        void GenerateBindings(bool isThreadFinishing)
        {
            // Works on a copy so other threads can keep adding records during a pass.
            Writable.RecordItemAccess[] workspaceRecords =
                SafeCopyCollection(mWorkspacesRecordItemAccess);

            foreach (Writable.RecordItemAccess workspaceRecord in workspaceRecords)
            {
                // Uses the UTC date time as if it were the local date time so we can use 
                // it without performing any translation.
                DateTime utcNow = DateTime.UtcNow; 
                // A repository read from within the window may still get reads that pair with the
                // latest ones, so it is left for a later pass.
                if (utcNow - workspaceRecord.GetLastRecordAccess() < mMaxTimeToCorrelateFileAccesses
                    && !isThreadFinishing)
                {
                    mLog.DebugFormat(
                        "Skipping repo '{0} ({1})' of server '{2}' since it is currently under read activity.",
                        workspaceRecord.RepId, workspaceRecord.RepositorySpec.Name, 
                        workspaceRecord.RepositorySpec.Server);
                    continue;
                }

                foreach (Writable.RecordItemAccess.ItemAccessCollection itemAccessCollection in
                    workspaceRecord.DrainRecords())
                {
                    BindedItemsCollection bindingsCollection = GenerateBindingsCollection.ForRepository(
                            itemAccessCollection.GetItemAccessRecords(), mMaxTimeToCorrelateFileAccesses);

                    if (bindingsCollection.Count == 0)
                    {
                        continue;
                    }

                    string repoDir = CacheRepositoryPath.Get(
                        itemAccessCollection.RepositorySpec.Server,
                        itemAccessCollection.RepId,
                        mBaseDataPath);

                    // Every file in the batch gets the same timestamp and differs only by its
                    // sequence number.
                    List<string> filesWritten = WriteToFiles(bindingsCollection, repoDir, utcNow);
                    UploadBindings.FromFiles(itemAccessCollection.RepositorySpec.Server,
                        itemAccessCollection.RepId,
                        filesWritten);

                    // Deletes every file in the repository folder after upload, including files
                    // that were not written by this pass.
                    CleanUpDirectory(repoDir);
                }
            }
        }

        /// <summary>
        /// Splits the collection into files of at most MaxBindingsFileSize; on error, keeps the
        /// files already written and drops the rest.
        /// </summary>
        static List<string> WriteToFiles(BindedItemsCollection collection, string repoDir, DateTime utcNow)
        {
            List<string> writtenFiles = new List<string>();

            try
            {
                int fileIndex = 0;
                int currentCollectionIndex = 0;

                while (currentCollectionIndex < collection.Count)
                {
                    // yyyy_MM_dd_HH_mm_ss_fff as the timestamp to be less than max file name len (255)
                    string fileName = string.Format(
                        "{0:yyyy_MM_dd_HH_mm_ss_fff}_{1}.bindings",
                            utcNow, fileIndex);

                    string filePath = Path.Combine(repoDir, fileName);

                    WriteToFile(
                        collection,
                        filePath,
                        MaxBindingsFileSize,
                        currentCollectionIndex,
                        out int serializedEntries);

                    writtenFiles.Add(filePath);

                    // Guards against an endless loop if a call ever reports no progress.
                    if (serializedEntries == 0)
                    {
                        break;
                    }

                    currentCollectionIndex += serializedEntries;
                    fileIndex++;
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error saving binded items in '{0}'. " +
                        "Won't save the remaining bindings: {1}", repoDir, ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }

            return writtenFiles;
        }

        /// <summary>
        /// A failed write deletes the partial file before the exception is rethrown.
        /// </summary>
        static void WriteToFile(
            BindedItemsCollection collection, string filePath, ulong maxBytes,
            int startIndex, out int serializedEntries)
        {
            serializedEntries = 0;
            try
            {
                // Ensure the folder exists
                string folderPath = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(folderPath) && !Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                using (FileStream fileStream = File.Create(filePath))
                {
                    BindedItemsSerialization.SerializeToStream(
                        fileStream, collection, maxBytes, startIndex, out serializedEntries);
                }
            }
            catch
            {
                SafeDeleteFile(filePath);

                // Propagate exception to the caller
                throw;
            }
        }

        static void CleanUpDirectory(string repoDir)
        {
            string[] files = Directory.GetFiles(repoDir);
            foreach (string file in files)
            {
                SafeDeleteFile(file);
            }
        }

        static void SafeDeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("There was an error cleaning up a file '{0}'", filePath);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Both the copy and SafeAddToCollection lock the list itself, so adds and copies never
        /// overlap.
        /// </summary>
        static Writable.RecordItemAccess[] SafeCopyCollection(List<Writable.RecordItemAccess> collection)
        {
            Writable.RecordItemAccess[] arrayShallowCopy;
            lock (collection)
            {
                arrayShallowCopy = new Writable.RecordItemAccess[collection.Count];
                collection.CopyTo(arrayShallowCopy);
            }

            return arrayShallowCopy;
        }

        static void SafeAddToCollection(
            List<Writable.RecordItemAccess> collection, Writable.RecordItemAccess item)
        {
            lock (collection)
            {
                collection.Add(item);
            }
        }

        const int MB = 1048576;

        /// <summary>
        /// Also sizes the download buffer in DownloadBindings, so both sides must keep the same
        /// limit.
        /// </summary>
        internal const int MaxBindingsFileSize = 4 * MB;

        readonly string mBaseDataPath;
        readonly TimeSpan mMaxTimeToCorrelateFileAccesses;
        readonly TimeSpan mSleepBetweenWorkloads;
        bool mbIsFinished;
        Thread mThread;
        
        readonly List<Writable.RecordItemAccess> mWorkspacesRecordItemAccess;

        readonly object mSyncLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("PredictiveDownloadGenerateMlBindings");
    }
}
