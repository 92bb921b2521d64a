// Stand-in for the client library's workspace settings files: ignore.conf (one path rule a line,
// '#' a comment, '!' an exception that keeps a path that other rules ignore) and filetypes.conf
// (one "rule:bin" or "rule:txt" a line; files no rule names are binary when they hold a zero byte).
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Config
{
    public class WkIgnoredFilesFilter
    {
        public static WkIgnoredFilesFilter CreateForWorkspaceFromRepSpec(
            object globalConfig, RepositorySpec repSpec, string wkPath, string ignoreConfPath,
            bool bUseCaseInsensitive)
        {
            WkIgnoredFilesFilter result = new WkIgnoredFilesFilter(wkPath, bUseCaseInsensitive);

            if (ignoreConfPath == null || !File.Exists(ignoreConfPath))
                return result;

            foreach (string line in File.ReadAllLines(ignoreConfPath))
            {
                string rule = line.Trim();
                if (rule.Length == 0 || rule.StartsWith("#"))
                    continue;

                if (rule.StartsWith("!"))
                {
                    result.mExceptions.AddRule(rule.Substring(1));
                    result.HasExceptions = true;
                    continue;
                }

                result.mRules.AddRule(rule);
            }
            return result;
        }

        WkIgnoredFilesFilter(string wkPath, bool bCaseInsensitive)
        {
            mWkPath = wkPath;
            mRules = NewFilter(bCaseInsensitive);
            mExceptions = NewFilter(bCaseInsensitive);
        }

        public bool HasExceptions { get; private set; }

        // path is a path on disk inside the workspace.
        public bool IsIgnored(string path)
        {
            string cmPath = WorkspacePath.CmPathFromWorkspacePath(path, mWkPath);
            return PathMatcher.Match(mRules, cmPath) && !PathMatcher.Match(mExceptions, cmPath);
        }

        static Filter NewFilter(bool bCaseInsensitive)
        {
            return new Filter(PathHelper.GetPathComparer(), PathHelper.GetPathComparison(), bCaseInsensitive);
        }

        readonly string mWkPath;
        readonly Filter mRules;
        readonly Filter mExceptions;
    }

    public enum FileType
    {
        FT_UNKNOWN,
        FT_TEXT,
        FT_BINARY,
    }

    public class FileTypeChecker
    {
        public FileTypeChecker(
            object globalConfig, RepositorySpec repSpec, string fileTypesConfPath, bool bUseCaseInsensitive)
        {
            mBinaryRules = new Filter(PathHelper.GetPathComparer(), PathHelper.GetPathComparison(), bUseCaseInsensitive);
            mTextRules = new Filter(PathHelper.GetPathComparer(), PathHelper.GetPathComparison(), bUseCaseInsensitive);

            if (fileTypesConfPath == null || !File.Exists(fileTypesConfPath))
                return;

            foreach (string line in File.ReadAllLines(fileTypesConfPath))
            {
                int index = line.LastIndexOf(':');
                if (line.TrimStart().StartsWith("#") || index <= 0)
                    continue;

                string type = line.Substring(index + 1).Trim();
                if (type.Equals("bin", StringComparison.OrdinalIgnoreCase))
                    mBinaryRules.AddRule(line.Substring(0, index));
                else if (type.Equals("txt", StringComparison.OrdinalIgnoreCase))
                    mTextRules.AddRule(line.Substring(0, index));
            }
        }

        public FileType GetMatchedType(string localFilePath, string name, string extension)
        {
            if (PathMatcher.Match(mBinaryRules, "/" + name))
                return FileType.FT_BINARY;
            if (PathMatcher.Match(mTextRules, "/" + name))
                return FileType.FT_TEXT;

            if (localFilePath == null || !File.Exists(localFilePath))
                return FileType.FT_UNKNOWN;

            byte[] head = new byte[8000];
            int read;
            using (FileStream stream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                read = stream.Read(head, 0, head.Length);

            return Array.IndexOf(head, (byte)0, 0, read) >= 0 ? FileType.FT_BINARY : FileType.FT_TEXT;
        }

        readonly Filter mBinaryRules;
        readonly Filter mTextRules;
    }
}
