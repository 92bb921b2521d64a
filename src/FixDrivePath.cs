/*
 * Returns the path unchanged if PathHelper finds a parent for it, and otherwise the volume id
 * PathHelper derives from it.
 */
using System.IO;

using Codice.Client.Common;

namespace PlasticFs
{
    public static class FixDrivePath
    {
        public static string Fix(string path)
        {
            if (!string.IsNullOrEmpty(PathHelper.GetParentPath(path, Path.DirectorySeparatorChar)))
                return path;

            return PathHelper.GetVolumeId(path);
        }
    }
}
