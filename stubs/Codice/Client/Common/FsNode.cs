// Stand-in for the client library's view of one file or directory on disk, and the reader that
// lists a directory as such nodes.
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.Common
{
    public class FsNode
    {
        public static readonly FsNode Missing =
            new FsNode(false, false, DateTime.MinValue, string.Empty, -1, -1, false);

        public bool IsReadOnly { get; }
        public bool IsDirectory { get; }
        public DateTime ModificationTimeUtc { get; }
        public string Name { get; }
        public long Size { get; }
        public int FsProtection { get; }
        public bool IsSymlink { get; }

        public FsNode(
            bool bIsReadOnly, bool bIsDirectory, DateTime modificationTimeUtc,
            string name, long size, int fsProtection, bool bIsSymlink)
        {
            IsReadOnly = bIsReadOnly;
            IsDirectory = bIsDirectory;
            ModificationTimeUtc = modificationTimeUtc;
            Name = name;
            Size = size;
            FsProtection = fsProtection;
            IsSymlink = bIsSymlink;
        }
    }

    public class FsReader
    {
        // The entries of a directory; none when it does not exist.
        public IList<FsNode> GetNodes(string path)
        {
            List<FsNode> result = new List<FsNode>();
            DirectoryInfo dir = new DirectoryInfo(path);
            if (!dir.Exists)
                return result;

            foreach (FileSystemInfo entry in dir.GetFileSystemInfos())
            {
                bool bIsDirectory = (entry.Attributes & FileAttributes.Directory) != 0;
                result.Add(new FsNode(
                    (entry.Attributes & FileAttributes.ReadOnly) != 0,
                    bIsDirectory,
                    entry.LastWriteTimeUtc,
                    entry.Name,
                    bIsDirectory ? 0 : ((FileInfo)entry).Length,
                    -1,
                    (entry.Attributes & FileAttributes.ReparsePoint) != 0));
            }
            return result;
        }
    }
}
