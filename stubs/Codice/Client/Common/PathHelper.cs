// Stand-in for the client library's path helpers. The served volumes compare names ignoring case,
// as on Windows.
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.Common
{
    public static class PathHelper
    {
        /// <summary>
        /// Fixed true on every platform in this stub, where the library answers by the file system
        /// it runs on; so here names that differ only in case match, even on a case-sensitive file
        /// system.
        /// </summary>
        public static bool IsCaseInsensitiveFs()
        {
            return true;
        }

        public static StringComparer GetPathComparer()
        {
            return StringComparer.OrdinalIgnoreCase;
        }

        public static StringComparison GetPathComparison()
        {
            return StringComparison.OrdinalIgnoreCase;
        }

        public static bool IsSameName(string a, string b)
        {
            return string.Equals(a, b, GetPathComparison());
        }

        public static bool IsSameCleanPath(string a, string b)
        {
            return string.Equals(CleanPath(a), CleanPath(b), GetPathComparison());
        }

        // True when path is parent or lies below it.
        public static bool IsContainedOn(string path, string parent)
        {
            if (path == null || parent == null)
                return false;

            string cleanPath = CleanPath(path);
            string cleanParent = CleanPath(parent);

            if (string.Equals(cleanPath, cleanParent, GetPathComparison()))
                return true;

            if (!cleanParent.EndsWith("/") && !cleanParent.EndsWith("\\"))
                cleanParent += Path.DirectorySeparatorChar;

            return cleanPath.StartsWith(cleanParent, GetPathComparison());
        }

        // "C:\a\b" gives "C:\a", "C:\a" gives "C:\", and a root ("C:\", "/") has no parent: null.
        public static string GetParentPath(string path, char separator)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            string clean = CleanPath(path);
            int index = clean.LastIndexOf(separator);
            if (index < 0 || index == clean.Length - 1)
                return null;

            string parent = clean.Substring(0, index);
            if (parent.Length == 0 || (parent.Length == 2 && parent[1] == ':'))
                parent += separator;

            return parent;
        }

        // The volume a path is on: "X:" for a drive letter path, otherwise its root.
        public static string GetVolumeId(string path)
        {
            string root = Path.GetPathRoot(path);
            if (root != null && root.Length >= 2 && root[1] == ':')
                return root.Substring(0, 2);

            if (path.Length >= 2 && path[1] == ':')
                return path.Substring(0, 2);

            return root;
        }

        static string CleanPath(string path)
        {
            if (path == null)
                return null;

            string result = path;
            while (result.Length > 1 && (result.EndsWith("/") || result.EndsWith("\\"))
                   && !(result.Length == 3 && result[1] == ':'))
                result = result.Substring(0, result.Length - 1);

            return result;
        }
    }
}
