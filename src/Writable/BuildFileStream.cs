/*
 * Opens a FileStream on a content path with a 4096-byte buffer and no special options, sharing
 * read, write and delete access with other handles.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace PlasticFs.Writable
{
    internal static class BuildFileStream
    {
        /// <summary>
        /// Sharing every access kind lets other opens, renames and deletes of the same file succeed
        /// while this stream stays open.
        /// </summary>
        internal const FileShare FULL_FILE_SHARE =
            FileShare.Read | FileShare.Write | FileShare.Delete;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static FileStream Build(
            string contentPath, FileMode mode, FileAccess access)
        {
            return new FileStream(
                contentPath, mode, access, FULL_FILE_SHARE,
                DEFAULT_BUFFER_SIZE, FileOptions.None);
        }

        const int DEFAULT_BUFFER_SIZE = 4096;
    }
}
