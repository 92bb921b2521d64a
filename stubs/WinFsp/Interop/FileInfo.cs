// Stand-in for WinFsp's Fsp.Interop.FileInfo: what a file system reports about a file or directory.
using System;

namespace Fsp.Interop
{
    public struct FileInfo
    {
        public UInt32 FileAttributes;
        public UInt32 ReparseTag;
        public UInt64 AllocationSize;
        public UInt64 FileSize;
        public UInt64 CreationTime;
        public UInt64 LastAccessTime;
        public UInt64 LastWriteTime;
        public UInt64 ChangeTime;
        public UInt64 IndexNumber;
    }
}
