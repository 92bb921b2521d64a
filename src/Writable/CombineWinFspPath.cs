/*
 * Joins a directory path and a child name with the platform separator.
 */
using System.IO;

namespace PlasticFs.Writable
{
    internal static class CombineWinFspPath
    {
        internal static string Combine(string dirPath, string name)
        {
            // A one-character directory is the root separator itself, so \ and a give \a rather
            // than \\a.
            if (dirPath.Length == 1)
            {
                return dirPath + name;
            }
            return dirPath + SEPARATOR + name;
        }
        private static readonly string SEPARATOR = Path.DirectorySeparatorChar.ToString();
    }
}
