/*
 * Maps a revision type to file attributes: directories to Directory, symbolic links to
 * ReparsePoint, and every other type to Normal.
 */
using System.IO;

using Codice.CM.Common;

namespace PlasticFs.Writable
{
    internal static class GetFileAttributes
    {
        internal static FileAttributes FromEnumRevisionType(EnumRevisionType revType)
        {
            switch (revType)
            {
                case EnumRevisionType.enDirectory: return FileAttributes.Directory;
                case EnumRevisionType.enSymLink: return FileAttributes.ReparsePoint;
            }
            return FileAttributes.Normal;
        }
    }
}
