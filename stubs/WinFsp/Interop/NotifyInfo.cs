// Stand-in for WinFsp's Fsp.Interop.NotifyInfo, NotifyAction and NotifyFilter: the change
// notifications a file system sends to the OS through FileSystemHost.Notify.
using System;

namespace Fsp.Interop
{
    public enum NotifyAction : UInt32
    {
        Added = 1,
        Removed = 2,
        Modified = 3,
        RenamedOldName = 4,
        RenamedNewName = 5,
    }

    [Flags]
    public enum NotifyFilter : UInt32
    {
        FileName = 0x00000001,
        DirName = 0x00000002,
        Size = 0x00000008,
        LastWrite = 0x00000010,
        CreationTime = 0x00000040,
    }

    public struct NotifyInfo
    {
        public String FileName;
        public NotifyAction Action;
        public NotifyFilter Filter;
    }
}
