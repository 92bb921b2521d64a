/*
 * Turns a forward-slash repository path into one using the platform's directory separator.
 */
using System.IO;

namespace PlasticFs.Writable
{
    internal static class WindowsPath
    {
        internal static string FromCmPath(string path)
        {
            return path.Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
