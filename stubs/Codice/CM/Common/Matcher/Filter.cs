// Stand-in for the client library's path rules, as in ignore.conf and prefetch requests:
//   "/src/a.cs"  that path, and everything below it when it is a directory;
//   "*.png", "obj"  a name or pattern matched at any depth;
//   "/src/**/*.cs"  '*' matches within a name, '**' across names, '?' one character.
// PathMatcher tells whether a repository path ("/src/a.cs") matches any rule of a filter.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Codice.CM.Common.Matcher
{
    public class Filter
    {
        public Filter(StringComparer comparer, StringComparison comparison, bool bCaseInsensitive)
        {
            mOptions = bCaseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None;
        }

        public void AddRule(string rule)
        {
            string trimmed = rule.Trim().Replace('\\', '/');
            if (trimmed.Length == 0)
                return;

            bool bRooted = trimmed.StartsWith("/");
            string pattern = GlobToRegex(trimmed.Trim('/'));

            // A rooted rule starts at the root; any other may start at any name.
            string prefix = bRooted ? "^/" : "(^|/)";
            mRules.Add(new Regex(prefix + pattern + "(/.*)?$", mOptions | RegexOptions.CultureInvariant));
        }

        internal bool Matches(string path)
        {
            string cmPath = path.Replace('\\', '/');
            if (!cmPath.StartsWith("/"))
                cmPath = "/" + cmPath;

            foreach (Regex rule in mRules)
            {
                if (rule.IsMatch(cmPath))
                    return true;
            }
            return false;
        }

        static string GlobToRegex(string glob)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < glob.Length; i++)
            {
                char c = glob[i];
                if (c == '*' && i + 1 < glob.Length && glob[i + 1] == '*')
                {
                    result.Append(".*");
                    i++;
                    if (i + 1 < glob.Length && glob[i + 1] == '/')
                    {
                        result.Append("/?");
                        i++;
                    }
                    continue;
                }

                if (c == '*')
                    result.Append("[^/]*");
                else if (c == '?')
                    result.Append("[^/]");
                else
                    result.Append(Regex.Escape(c.ToString()));
            }
            return result.ToString();
        }

        readonly List<Regex> mRules = new List<Regex>();
        readonly RegexOptions mOptions;
    }

    public static class PathMatcher
    {
        public static bool Match(Filter filter, string path)
        {
            return filter.Matches(path);
        }
    }
}
