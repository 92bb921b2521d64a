// Stand-in for WinFsp's NTSTATUS constants (Fsp.Interop.NtStatus): the values the callbacks answer.
using System;

namespace Fsp.Interop
{
    /// <summary>
    /// Holds only the NTSTATUS codes used here, at their standard values; WinFsp's NtStatus class
    /// defines many more.
    /// </summary>
    public static class NtStatus
    {
        public const Int32 STATUS_SUCCESS = 0;
        public const Int32 STATUS_REPARSE = 0x00000104;
        public const Int32 STATUS_INVALID_DEVICE_REQUEST = unchecked((Int32)0xC0000010);
        public const Int32 STATUS_END_OF_FILE = unchecked((Int32)0xC0000011);
        public const Int32 STATUS_ACCESS_DENIED = unchecked((Int32)0xC0000022);
        public const Int32 STATUS_OBJECT_NAME_NOT_FOUND = unchecked((Int32)0xC0000034);
        public const Int32 STATUS_OBJECT_NAME_COLLISION = unchecked((Int32)0xC0000035);
        public const Int32 STATUS_OBJECT_PATH_NOT_FOUND = unchecked((Int32)0xC000003A);
        public const Int32 STATUS_SHARING_VIOLATION = unchecked((Int32)0xC0000043);
        public const Int32 STATUS_UNEXPECTED_IO_ERROR = unchecked((Int32)0xC00000E9);
        public const Int32 STATUS_DIRECTORY_NOT_EMPTY = unchecked((Int32)0xC0000101);
        public const Int32 STATUS_NOT_A_REPARSE_POINT = unchecked((Int32)0xC0000275);
    }
}
