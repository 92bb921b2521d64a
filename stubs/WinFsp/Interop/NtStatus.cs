// Stand-in for WinFsp's NTSTATUS constants (Fsp.Interop.NtStatus): the values the callbacks answer.
using System;

namespace Fsp.Interop
{
    public static class NtStatus
    {
        public const Int32 STATUS_SUCCESS = 0;
        public const Int32 STATUS_PENDING = 0x00000103;
        public const Int32 STATUS_REPARSE = 0x00000104;
        public const Int32 STATUS_BUFFER_OVERFLOW = unchecked((Int32)0x80000005);
        public const Int32 STATUS_NO_MORE_FILES = unchecked((Int32)0x80000006);
        public const Int32 STATUS_UNSUCCESSFUL = unchecked((Int32)0xC0000001);
        public const Int32 STATUS_INVALID_HANDLE = unchecked((Int32)0xC0000008);
        public const Int32 STATUS_INVALID_PARAMETER = unchecked((Int32)0xC000000D);
        public const Int32 STATUS_INVALID_DEVICE_REQUEST = unchecked((Int32)0xC0000010);
        public const Int32 STATUS_END_OF_FILE = unchecked((Int32)0xC0000011);
        public const Int32 STATUS_ACCESS_DENIED = unchecked((Int32)0xC0000022);
        public const Int32 STATUS_BUFFER_TOO_SMALL = unchecked((Int32)0xC0000023);
        public const Int32 STATUS_OBJECT_NAME_INVALID = unchecked((Int32)0xC0000033);
        public const Int32 STATUS_OBJECT_NAME_NOT_FOUND = unchecked((Int32)0xC0000034);
        public const Int32 STATUS_OBJECT_NAME_COLLISION = unchecked((Int32)0xC0000035);
        public const Int32 STATUS_OBJECT_PATH_NOT_FOUND = unchecked((Int32)0xC000003A);
        public const Int32 STATUS_SHARING_VIOLATION = unchecked((Int32)0xC0000043);
        public const Int32 STATUS_DELETE_PENDING = unchecked((Int32)0xC0000056);
        public const Int32 STATUS_DISK_FULL = unchecked((Int32)0xC000007F);
        public const Int32 STATUS_INSUFFICIENT_RESOURCES = unchecked((Int32)0xC000009A);
        public const Int32 STATUS_MEDIA_WRITE_PROTECTED = unchecked((Int32)0xC00000A2);
        public const Int32 STATUS_FILE_IS_A_DIRECTORY = unchecked((Int32)0xC00000BA);
        public const Int32 STATUS_NOT_SUPPORTED = unchecked((Int32)0xC00000BB);
        public const Int32 STATUS_UNEXPECTED_IO_ERROR = unchecked((Int32)0xC00000E9);
        public const Int32 STATUS_DIRECTORY_NOT_EMPTY = unchecked((Int32)0xC0000101);
        public const Int32 STATUS_NOT_A_DIRECTORY = unchecked((Int32)0xC0000103);
        public const Int32 STATUS_CANNOT_DELETE = unchecked((Int32)0xC0000121);
        public const Int32 STATUS_NOT_A_REPARSE_POINT = unchecked((Int32)0xC0000275);
        public const Int32 STATUS_IO_REPARSE_TAG_MISMATCH = unchecked((Int32)0xC0000277);
    }
}
