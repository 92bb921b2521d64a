/*
 * Converts a path to forward slashes by replacing the platform directory separator.
 */
using System.IO;

namespace PlasticFs.Writable
{
    internal static class CmPath
    {
        internal static string FromWindows(string path)
        {
            return path.Replace(Path.DirectorySeparatorChar, '/');
        }
    }
}
