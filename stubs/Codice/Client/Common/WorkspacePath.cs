// Stand-in for the client library's conversions between paths on disk ("/wk/a/b" or "X:\a\b")
// and repository paths relative to the workspace root ("/a/b").
using System;
using System.IO;

namespace Codice.Client.Common
{
    public static class WorkspacePath
    {
        public static string CmPathFromWorkspacePath(string path, string wkPath)
        {
            string relative = GetWorkspaceRelativePath(wkPath, path);
            if (relative == ".")
                return "/";
            return "/" + relative.Replace(Path.DirectorySeparatorChar, '/');
        }

        public static string ClientToCM(string path, string wkPath)
        {
            return CmPathFromWorkspacePath(path, wkPath);
        }

        // "." for the workspace root itself.
        public static string GetWorkspaceRelativePath(string wkPath, string path)
        {
            string root = wkPath.TrimEnd(Path.DirectorySeparatorChar);
            string full = path.TrimEnd(Path.DirectorySeparatorChar);

            if (full.Length <= root.Length)
                return ".";

            if (!full.StartsWith(root, PathHelper.GetPathComparison()))
                throw new ArgumentException(path + " is not in the workspace " + wkPath);

            return full.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar);
        }

        public static string GetWorkspacePathFromCmPath(string wkPath, string cmPath, char separator)
        {
            string relative = cmPath.Trim('/').Replace('/', separator);
            if (relative.Length == 0)
                return wkPath;
            return wkPath.TrimEnd(separator) + separator + relative;
        }

        // The path inside the repository of a path under a repository mounted at mountPath:
        // "/lib/a" with the mount "/lib" is "/a".
        public static string ExtractRepositoryMountPath(string mountPath, string cmPath)
        {
            string mount = mountPath.TrimEnd('/');
            if (mount.Length == 0 || !InCmPath(cmPath, mount))
                return cmPath;

            string result = cmPath.Substring(mount.Length);
            return result.Length == 0 ? "/" : result;
        }

        // True when cmPath is path or lies below it.
        public static bool InCmPath(string cmPath, string path)
        {
            string parent = path.TrimEnd('/');
            if (parent.Length == 0)
                return true;

            return PathHelper.IsSameName(cmPath, parent)
                || cmPath.StartsWith(parent + "/", PathHelper.GetPathComparison());
        }
    }
}
