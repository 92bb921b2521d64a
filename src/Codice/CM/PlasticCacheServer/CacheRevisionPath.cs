/*
 * Maps a revision id and segment to a cache file path. The id is written in uppercase hex, its
 * first two hex digits name a subfolder, and the file is named hex-segment. For example, id 0x1A3F
 * with segment 2 gives repFolder/1A/1A3F-2. Only the write variant creates the subfolder, so a
 * read path can point into a folder that does not exist.
 */
using System;
using System.Globalization;
using System.IO;

namespace Codice.CM.PlasticCacheServer
{
    public static class CacheRevisionPath
    {
        internal static string GetFullPathToRead(string repFolder, long revId, ulong segment)
        {
            return GetFullPath(repFolder, revId, segment, false);
        }

        public static string GetFullPathToWrite(string repFolder, long revId, ulong segment)
        {
            return GetFullPath(repFolder, revId, segment, true);
        }

        internal static string GetRevisionHexId(long revId)
        {
            // "X2" pads to at least two digits, so id 5 becomes "05" and GetFolderName can always
            // take two characters.
            return revId.ToString("X2", CultureInfo.InvariantCulture);
        }

        internal static string GetFolderName(string revHexId)
        {
            return revHexId.Substring(0, 2);
        }

        internal static string GetFolderPath(string repFolder, string revFolderName)
        {
            return Path.Combine(repFolder, revFolderName);
        }

        internal static string GetRevisionHexIdFromPath(string revPath)
        {
            string revFileName = Path.GetFileName(revPath);
            // The name must contain '-'; otherwise IndexOf returns -1 and Substring throws.
            return revFileName.Substring(0, revFileName.IndexOf('-'));
        }

        internal static long GetRevisionIdFromPath(string revPath)
        {
            return long.Parse(
                GetRevisionHexIdFromPath(revPath),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture);
        }

        internal static string GetFileName(string revHexId, ulong segment)
        {
            return revHexId + "-" + segment.ToString();
        }

        static string GetFullPath(string repFolder, long revId, ulong segment, bool bEnsureRevisionFolderExists)
        {
            string revHexId = GetRevisionHexId(revId);
            string revFolderName = GetFolderName(revHexId);
            string revFolderPath = GetFolderPath(repFolder, revFolderName);
            string revFileName = GetFileName(revHexId, segment);
            if (bEnsureRevisionFolderExists && !Directory.Exists(revFolderPath))
                Directory.CreateDirectory(revFolderPath);

            return Path.Combine(revFolderPath, revFileName);
        }
    }
}
