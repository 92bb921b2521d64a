/*
 * Each member rebuilds its newer counterpart from calls that net48 has. The properties return
 * fixed values, and the temp subdirectory joins the temp path with a random name. Span parsing
 * goes through a string, and Split applies trimming and removal of empty entries itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace System
{
    /// <summary>
    /// The .NET 5+ members that the code uses and net48 lacks, as C# 14 extension members.
    /// </summary>
    static class NetCompat
    {
        extension(Environment)
        {
            // Under Mono the process is mono itself, so the program's path is the entry assembly's.
            public static string ProcessPath => Assembly.GetEntryAssembly()?.Location;
        }

        extension(Array)
        {
            public static int MaxLength => 0x7FFFFFC7;
        }

        extension(Directory)
        {
            public static DirectoryInfo CreateTempSubdirectory()
            {
                return Directory.CreateDirectory(
                    Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            }
        }

        extension(StringSplitOptions)
        {
            // Only the Split overload below acts on this bit. It passes None to the built-in split
            // and applies both flags itself.
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        extension(uint)
        {
            public static bool TryParse(ReadOnlySpan<char> s, out uint result)
            {
                return uint.TryParse(s.ToString(), out result);
            }
        }

        public static bool StartsWith(this string s, char value)
        {
            return s.Length > 0 && s[0] == value;
        }

        /// <summary>
        /// For example, "a, ,b" split on "," with TrimEntries and RemoveEmptyEntries gives ["a",
        /// "b"]. The middle part trims to empty and is then dropped, so the trim must come before
        /// the emptiness test.
        /// </summary>
        public static string[] Split(this string s, string separator, StringSplitOptions options)
        {
            bool trim = (options & StringSplitOptions.TrimEntries) != 0;
            bool removeEmpty = (options & StringSplitOptions.RemoveEmptyEntries) != 0;

            List<string> result = new List<string>();
            foreach (string part in s.Split(new[] { separator }, StringSplitOptions.None))
            {
                string entry = trim ? part.Trim() : part;
                if (removeEmpty && entry.Length == 0)
                    continue;
                result.Add(entry);
            }
            return result.ToArray();
        }
    }
}
