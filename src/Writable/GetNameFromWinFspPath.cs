/*
 * Returns the text after the last platform separator, or the whole path when there is none, so
 * \a\b.txt gives b.txt.
 */
using System.IO;

namespace PlasticFs.Writable
{
    internal static class GetNameFromWinFspPath
    {
        internal static string Get(string path)
        {
            int lastBackSlash = path.LastIndexOf(Path.DirectorySeparatorChar);

            return path.Substring(lastBackSlash + 1);
        }
    }
}
