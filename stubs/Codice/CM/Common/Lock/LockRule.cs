// Stand-in for the client library's lock rules: which paths of a repository lock on checkout
// and which branches never lock, as the server's lock rule gives them.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Codice.CM.Common.Lock
{
    public class LockRule
    {
        // One pattern a line: "*.psd" matches a file name, "/art/*" a whole path.
        public string Rules { get; set; }
        public List<string> ExcludedBranches { get; set; } = new List<string>();
    }

    public static class LockExcludeBranches
    {
        public static bool IsExcludedBranch(BranchInfo branch, LockRule rule)
        {
            return branch != null && rule.ExcludedBranches.Contains(branch.Name);
        }
    }

    public class LockedFilesFilter
    {
        public LockedFilesFilter(string rules)
        {
            mPatterns = (rules ?? string.Empty).Split('\n')
                .Select(r => r.Trim())
                .Where(r => r.Length > 0)
                .Select(r => new Pattern(r))
                .ToList();
        }

        public bool IsLockable(string cmPath)
        {
            string name = cmPath.Substring(cmPath.LastIndexOf('/') + 1);
            return mPatterns.Any(p => p.Regex.IsMatch(p.WholePath ? cmPath : name));
        }

        class Pattern
        {
            internal readonly bool WholePath;
            internal readonly Regex Regex;

            internal Pattern(string pattern)
            {
                WholePath = pattern.Contains("/");
                // A pattern ending in '/' takes everything below that folder.
                if (pattern.EndsWith("/"))
                    pattern += "*";
                Regex = new Regex("^" + Regex.Escape(pattern)
                    .Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            }
        }

        readonly List<Pattern> mPatterns;
    }

    public enum EditLockType
    {
        UnLock,
        // Also frees the locks of everything below each given path.
        UnLockRec,
    }
}
