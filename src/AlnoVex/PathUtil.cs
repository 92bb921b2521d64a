using System;
using System.IO;

namespace PlasticFs.AlnoVex
{
    // Path root should not have a trailing directory separator char
    internal class PathUtil
    {
        // Virtualization protocol currently always uses '/' as path-sep char
        public static string NormalizePath(string path)
        {
            // Only swaps separators, to this platform's ('\' on Windows). There is no case folding
            // and no collapsing of repeated separators.
            return path.Replace('/', Path.DirectorySeparatorChar);
        }

        // If inPath is already rooted, return it, else combine it with pathRoot
        public static string RelativePathToAbsolutePath(string inPath, string pathRoot)
        {
            if (Path.IsPathRooted(inPath))
                return inPath;

            // Combine adds a separator between the two parts when pathRoot has none.
            return Path.Combine(pathRoot, inPath);
        }

        // SPEC for AbsolutePathToWinFspPath:
        /*

            param: inPath absolute path
            param: pathRoot the virtualization root
            returns: whether inPath lies below pathRoot; winFspPath gets the root relative path or empty

            inPath: "C:\root\foo"  pathRoot: "C:\root" winFspPath: "\foo"   success: true 
            inPath: "C:\other\foo" pathRoot: "C:\root" winFspPath: ""       success: false
            inPath: "C:\root"      pathRoot: "C:\root" winFspPath: "\"      success: true
        */

        public static bool AbsolutePathToWinFspPath(string absPath, string pathRoot, out string winFspPath)
        {
            // Case-insensitive prefix test, ending at a separator so "C:\rootx" is not below
            // "C:\root". pathRoot must have no trailing separator: with "C:\root\" as root,
            // "C:\root\foo" would be refused.
            if (!absPath.StartsWith(pathRoot, StringComparison.CurrentCultureIgnoreCase) ||
                (absPath.Length > pathRoot.Length && absPath[pathRoot.Length] != Path.DirectorySeparatorChar))
            {
                winFspPath = string.Empty;
                return false;
            }

            if (absPath.Length == pathRoot.Length)
            {
                winFspPath = Path.DirectorySeparatorChar.ToString();
                return true;
            }

            // The remainder keeps its leading separator, as in the examples above.
            winFspPath = absPath.Substring(pathRoot.Length);
            return true;
        }

    }
}
