/*
 * Provides a lock shared between processes by locking the first byte of a lock file. TryWaitOne
 * opens the file and polls for that byte lock until it is taken or the timeout runs out. Release
 * unlocks and closes the file. mStream is non-null exactly while this instance holds the lock, so
 * each successful acquire must be followed by one Release.
 */
using System;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class FileMutex
    {
        readonly string mLockFilePath;
        // Being accessed from TryWaitOne and Release.
        volatile FileStream mStream;

        public FileMutex(string file)
        {
            mLockFilePath = file;
        }

        public void WaitOne()
        {
            if (mStream != null)
                throw new Exception("The FileMutex is already acquired.");

            // With -1 the polling loop has no time limit, so this returns only once the lock is
            // held.
            TryWaitOne(-1);
        }

        public bool TryWaitOne(int timeoutMilliseconds)
        {
            // A second acquire on the same instance fails at once, so this lock is not re-entrant.
            if (mStream != null)
                return false;

            mStream = BuildStream(mLockFilePath);

            if (TryLock(mStream, timeoutMilliseconds))
                return true;

            // Not acquired: the stream is closed so a later call can try again.
            mStream.Close();
            mStream = null;
            return false;
        }

        public void Release()
        {
            // Release needs a prior successful acquire, because mStream is null otherwise.
            UnLock(mStream);
            mStream.Close();
            mStream = null;
        }

        public static void Lock(FileStream stream)
        {
            TryLock(stream, -1);
        }

        public static void UnLock(FileStream stream)
        {
            stream.Unlock(0, 1);
        }

        /// <summary>
        /// The time waited is counted by adding up the sleeps, not by a clock. With timeout 40,
        /// attempts run at 0, 15 and 30, then 45 ends the loop. A timeout of 0 makes no attempt at
        /// all.
        /// </summary>
        static bool TryLock(FileStream stream, int timeoutMilliseconds)
        {
            int millisecondsTimeout = 0;

            while (timeoutMilliseconds == -1 || millisecondsTimeout < timeoutMilliseconds)
            {
                try
                {
                    stream.Lock(0, 1);
                    return true;
                }
                catch (IOException)
                {
                    Thread.Sleep(WAIT_TIME);
                    millisecondsTimeout += WAIT_TIME;
                }
            }

            return false;
        }

        static FileStream BuildStream(string path)
        {
            FileStream result;

            try
            {
                // FileShare.ReadWrite lets every process open the same file, so only the byte lock
                // keeps them apart.
                result = new FileStream(
                    path,
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            }
            catch (IOException ex)
            {
                LogManager.GetLogger("FileMutex").Error(
                    "Error trying to create the lock stream: " + ex.Message);
                // Only a missing directory is handled here; with the directory present, the error
                // is thrown again.
                if (Directory.Exists(Path.GetDirectoryName(path)))
                    throw;

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                result = new FileStream(
                    path,
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            }

            return result;
        }

        const int WAIT_TIME = 15;
    }
}
