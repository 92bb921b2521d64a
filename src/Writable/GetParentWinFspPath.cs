/*
 * Returns the parent of a path whose components are split by the platform separator.
 */
using System.IO;

namespace PlasticFs.Writable
{
    internal static class GetParentWinFspPath
    {
        internal static string Get(string path)
        {
            int lastBackSlash = path.LastIndexOf(Path.DirectorySeparatorChar);
            // \a\b gives \a, \a or a separator-free name gives the root separator, and the root
            // itself or an empty path gives null.
            if (lastBackSlash <= 0)
            {
                if (path.Length <= 1)
                    return null;
                return ROOT;
            }
            return path.Substring(0, lastBackSlash);
        }
        private static readonly string ROOT = Path.DirectorySeparatorChar.ToString();
    }
}
