/*
 * Remembers recently created files by name for one second, so that a following delete of a file
 * with the same name can be matched to it as a hidden move. RegisterCreatedFile stores each
 * creation in a concurrent dictionary and schedules its removal.
 * TryGetMovedDestinationForDeletedFile looks up the deleted node's name, validates the candidate
 * by size, timestamps and content, and consumes the entry on success. Content is compared byte by
 * byte when the deleted file is checked out, otherwise by hash against its recorded local hash.
 * File opens and hashing are retried while the file cannot be accessed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using PlasticFs.Writable.SharedCache;

namespace PlasticFs.Writable
{
    // Delete-Create files time window
    // Usually a file delete is followed by a create with almost the same name and data quite inmediatly.
    // So let's take advantate of this insight to be able to optimize git to plastic situations where
    // some actions trigger a file deletion (gitea's move operation) to check if there's a hidden
    // move operation.
    internal class LastCreatedFiles
    {
        internal LastCreatedFiles(
            FileCache fileCache,
            WorkspaceLocalFiles wkLocalFiles,
            FlexibleBufferPool bufferPool)
        {
            mFileCache = fileCache;
            mWkLocalFiles = wkLocalFiles;
            mBufferPool = bufferPool;
        }

        /// <summary>
        /// A later creation with the same name replaces the earlier entry. The delayed removal
        /// passes this exact entry, so it removes nothing if the name has since been re-registered
        /// or consumed, and the newer entry keeps its own one-second timer.
        /// </summary>
        internal void RegisterCreatedFile(
            Tree.Node file,
            string path)
        {
            CreateFileInfo createInfo = new CreateFileInfo(file, path);

            mLastCreatedFilesByName[file.Name] = createInfo;

            Task.Delay(TIME_WINDOW_IN_MS).ContinueWith(_ =>
                RemoveCreatedFileInfoFromCache(createInfo.Node.Name, createInfo, mLastCreatedFilesByName));
        }

        internal bool TryGetMovedDestinationForDeletedFile(
            Tree.Node delNode,
            out CreateFileInfo dst)
        {
            string name = delNode.Name;

            // The lookup is by file name only, using the path comparer given to the dictionary;
            // the created file's directory plays no part.
            if (!mLastCreatedFilesByName.TryGetValue(name, out dst))
            {
                return false;
            }

            if (!IsValidCandidate(
                delNode,
                dst,
                mFileCache,
                mWkLocalFiles,
                mBufferPool))
            {
                // dst is reset to the default value so a rejected candidate is not handed back to
                // the caller.
                dst = new CreateFileInfo();
                return false;
            }

            // A matched candidate is consumed, so it cannot pair with a second delete: a delete
            // that finds it already consumed gets no destination.
            return RemoveCreatedFileInfoFromCache(name, dst, mLastCreatedFilesByName);
        }

        /// <summary>
        /// Equality combines the node, compared with the == operator, and the path. The
        /// key-and-value removal matches against this, so a stale timer cannot remove an entry that
        /// replaced its own.
        /// </summary>
        internal struct CreateFileInfo : IEquatable<CreateFileInfo>
        {
            internal readonly Tree.Node Node;
            internal readonly string Path;

            internal CreateFileInfo(Tree.Node node, string path)
            {
                Node = node;
                Path = path;
            }

            public override int GetHashCode()
            {
                return Node.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if (!(obj is CreateFileInfo other))
                {
                    return false;
                }

                return Equals(other);
            }

            public bool Equals(CreateFileInfo other)
            {
                if (Node != other.Node)
                {
                    return false;
                }

                return Path == other.Path;
            }
        }

        /// <summary>
        /// Rejects the candidate on any mismatch or exception, checking cheap metadata first. It
        /// requires equal file sizes, then a last write time of the deleted file that is not later
        /// than the candidate's creation time, then that both content files exist. Only then does
        /// it compare content. For example, a deleted file last written at t=5 s cannot match a
        /// candidate created at t=4 s.
        /// </summary>
        static bool IsValidCandidate(
            Tree.Node delNode,
            CreateFileInfo candidate,
            FileCache fileCache,
            WorkspaceLocalFiles wkLocalFiles,
            FlexibleBufferPool bufferPool)
        {
            int startTime = Environment.TickCount;
            try
            {
                Tree.Node.FileInfo fileInfo = delNode.GetFileInfo();
                Tree.Node.FileInfo candidateFileInfo = candidate.Node.GetFileInfo();

                if (fileInfo.FileSize != candidateFileInfo.FileSize)
                {
                    return false;
                }

                if (fileInfo.LastWriteTime > candidateFileInfo.CreationTime)
                {
                    return false;
                }

                Tree.Node.Controlled controlled = delNode.ControlledInfo;
                // Read-only controlled content is read from the shared file cache and anything
                // else from the workspace's local files, so the two nodes may be compared across
                // both stores.
                string delNodeContentPath = GetContentPath(
                    delNode.GetNodeId(), controlled, fileCache, wkLocalFiles);

                string candidateContentPath = GetContentPath(
                    candidate.Node.GetNodeId(), candidate.Node.ControlledInfo, fileCache, wkLocalFiles);

                if (!File.Exists(delNodeContentPath) ||
                    !File.Exists(candidateContentPath))
                {
                    return false;
                }

                // A checked-out deleted file is compared byte by byte with the candidate. For
                // other files, the hash already recorded in LocalInfo is compared with a freshly
                // computed hash of the candidate, so only one file is read.
                return controlled.IsCheckedOut ?
                    AreFilesEquals(delNodeContentPath, candidateContentPath, bufferPool) :
                    controlled.LocalInfo.Hash == CalculateHashCodeWithRetries(candidateContentPath);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Move candadite '{0}' validation fails. Error: {1}",
                    candidate.Path,
                    ex.Message);
                return false;
            }
            finally
            {
                if (mLog.IsDebugEnabled())
                {
                    mLog.DebugFormat(
                        "Validate candidate '{0}' in {1} ms",
                        candidate.Path,
                        Environment.TickCount - startTime);
                }
            }
        }

        /// <summary>
        /// Tries up to MAX_RETRIES (10) times, sleeping 100 ms after each of the first nine
        /// failures. It therefore waits at most 900 ms before the tenth failure is rethrown.
        /// </summary>
        static string CalculateHashCodeWithRetries(string path)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    return BaseServices.CalcFileHashCode(path);
                }
                catch (Exception ex)
                {
                    retries++;
                    if (retries == MAX_RETRIES)
                    {
                        throw;
                    }

                    mLog.DebugFormat(
                        "Error calcualting the file '{0}' hash. Waiting {1}ms before retry. Error: {2}{3}{4}",
                        path, REQUIRED_ACCESS_RETRY_WAIT, ex.Message,
                        Environment.NewLine, ex.StackTrace);

                    Thread.Sleep(REQUIRED_ACCESS_RETRY_WAIT);
                }
            }
        }

        static bool AreFilesEquals(
            string file1Path,
            string file2Path,
            FlexibleBufferPool bufferPool)
        {
            using (FileStream file1Stream =
                   OpenFileToCompare(file1Path))
            {
                using (FileStream file2Stream =
                       OpenFileToCompare(file2Path))
                {
                    // Different stream lengths end the comparison without reading any data.
                    if (file1Stream.Length != file2Stream.Length)
                    {
                        return false;
                    }

                    byte[] file1Data = bufferPool.TakeBuffer(FILE_COMPARE_BUFFER_SIZE);
                    byte[] file2Data = bufferPool.TakeBuffer(FILE_COMPARE_BUFFER_SIZE);

                    try
                    {
                        // The read size is rounded down to a multiple of 8, so each read can be
                        // compared fully in 8-byte words. A 64000-byte buffer stays 64000; a
                        // 64004-byte buffer would give 64000.
                        int bufferSize = file1Data.Length - (file1Data.Length % sizeof(Int64));
                        int bytesRead;

                        do
                        {
                            bytesRead = file1Stream.Read(file1Data, 0, bufferSize);
                            int bytesReadIn2 = file2Stream.Read(file2Data, 0, bufferSize);

                            // The lengths matched, so reaching the end of the first file means
                            // every earlier chunk was equal; two empty files return true here on
                            // the first pass.
                            if (bytesRead == 0)
                            {
                                return true;
                            }

                            if (bytesRead != bytesReadIn2)
                            {
                                return false;
                            }
                        } while (AreArraysEquals(file1Data, file2Data, bytesRead));

                        return false;
                    }
                    finally
                    {
                        // Both buffers go back to the pool on every exit, including the early
                        // returns inside the loop.
                        bufferPool.ReturnBuffer(file1Data);
                        bufferPool.ReturnBuffer(file2Data);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the address of element 0, so both arrays must be non-empty; the caller only gets
        /// here with bytesRead above zero. With sizeToCheck 13, bytes 0 to 7 are compared as one
        /// Int64 and bytes 8 to 12 one at a time.
        /// </summary>
        static unsafe bool AreArraysEquals(
            byte[] data1,
            byte[] data2,
            int sizeToCheck)
        {
            // The idea is to compare in "long" chunks followed by
            // a bytes loop to compare any rest.
            // Because of alignment issues, memcpy(int64) is generally as
            // fast as a 1-byte memcpy.

            int remaining = sizeToCheck - (sizeToCheck % sizeof(Int64));

            fixed (byte* buffer1 = &data1[0])
            {
                fixed (byte* buffer2 = &data2[0])
                {
                    int i = 0;
                    for (; i < remaining; i = i + sizeof(Int64))
                    {
                        if (*(Int64*)(buffer1 + i) != *(Int64*)(buffer2 + i))
                        {
                            return false;
                        }
                    }

                    for (; i < sizeToCheck; ++i)
                    {
                        if (data1[i] != data2[i])
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
        }

        /// <summary>
        /// Shares read, write and delete, so the open can succeed while other handles have the file
        /// open for writing or deletion. Only IOException is retried, up to 10 attempts 100 ms
        /// apart, and it gives up at once if the file no longer exists.
        /// </summary>
        static FileStream OpenFileToCompare(string filePath)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    return new FileStream(
                        filePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                }
                catch (IOException ex)
                {
                    retries++;
                    if (retries == MAX_RETRIES || !File.Exists(filePath))
                    {
                        throw;
                    }

                    mLog.DebugFormat(
                        "File '{0}' cannot be open. Waiting {1}ms before retry. Error: {2}",
                        filePath, REQUIRED_ACCESS_RETRY_WAIT, ex.Message);

                    Thread.Sleep(REQUIRED_ACCESS_RETRY_WAIT);
                }
            }
        }

        /// <summary>
        /// IsControlledAndReadOnly chooses between the shared cache, keyed by server and revision,
        /// and the workspace's local copy, keyed by node id.
        /// </summary>
        static string GetContentPath(
            uint nodeId,
            Tree.Node.Controlled controlled,
            FileCache fileCache,
            WorkspaceLocalFiles wkLocalFiles)
        {
            if (!Tree.Node.IsControlledAndReadOnly(controlled))
            {
                return wkLocalFiles.GetPathForFile(nodeId);
            }

            return fileCache.GetFilePath(controlled.RepSpec.Server, controlled.RevInfo);
        }

        /// <summary>
        /// The ICollection Remove on a ConcurrentDictionary atomically removes the key only if it
        /// still maps to an equal value. It returns true only when this call removed it.
        /// </summary>
        static bool RemoveCreatedFileInfoFromCache(
            string name,
            CreateFileInfo create,
            ConcurrentDictionary<string, CreateFileInfo> cache)
        {
            return ((ICollection<KeyValuePair<string, CreateFileInfo>>)cache).Remove
                (new KeyValuePair<string, CreateFileInfo>(name, create));
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");

        /// <summary>
        /// Concurrent because the delayed removals run as task continuations on other threads while
        /// creations and deletes keep arriving.
        /// </summary>
        readonly ConcurrentDictionary<string, CreateFileInfo> mLastCreatedFilesByName =
            new ConcurrentDictionary<string, CreateFileInfo>(PathHelper.GetPathComparer());

        readonly FileCache mFileCache;
        readonly WorkspaceLocalFiles mWkLocalFiles;
        readonly FlexibleBufferPool mBufferPool;

        const int LONG_SIZE = 8;
        const int TIME_WINDOW_IN_MS = 1000;
        const int MAX_RETRIES = 10;
        const int REQUIRED_ACCESS_RETRY_WAIT = 100;
        const int FILE_COMPARE_BUFFER_SIZE = 64000;
    }
}
