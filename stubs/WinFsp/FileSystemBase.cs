// Stand-in for WinFsp's Fsp.FileSystemBase: the callbacks the OS makes into a file system. A file
// system overrides those it serves; the others answer STATUS_INVALID_DEVICE_REQUEST as WinFsp's do.
using System;
using System.Security.AccessControl;

using Fsp.Interop;

namespace Fsp
{
    public class FileSystemBase
    {
        // CreateOptions bits.
        public const UInt32 FILE_DIRECTORY_FILE = 0x00000001;

        // Cleanup flags.
        public const UInt32 CleanupDelete = 0x01;

        public virtual Int32 ExceptionHandler(Exception ex)
        {
            // WinFsp's handler also writes the exception to its debug log before returning
            // STATUS_UNEXPECTED_IO_ERROR; this one only returns the status.
            return NtStatus.STATUS_UNEXPECTED_IO_ERROR;
        }

        public virtual Int32 Init(Object Host)
        {
            return NtStatus.STATUS_SUCCESS;
        }

        public virtual Int32 Mounted(Object Host)
        {
            return NtStatus.STATUS_SUCCESS;
        }

        public virtual void Unmounted(Object Host)
        {
        }

        public virtual Int32 GetVolumeInfo(out VolumeInfo VolumeInfo)
        {
            VolumeInfo = default(VolumeInfo);
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 SetVolumeLabel(String VolumeLabel, out VolumeInfo VolumeInfo)
        {
            VolumeInfo = default(VolumeInfo);
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 GetSecurityByName(
            String FileName, out UInt32 FileAttributes, ref Byte[] SecurityDescriptor)
        {
            FileAttributes = 0;
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Create(
            String FileName, UInt32 CreateOptions, UInt32 GrantedAccess,
            UInt32 FileAttributes, Byte[] SecurityDescriptor, UInt64 AllocationSize,
            out Object FileNode, out Object FileDesc, out FileInfo FileInfo,
            out String NormalizedName)
        {
            FileNode = null;
            FileDesc = null;
            FileInfo = default(FileInfo);
            NormalizedName = null;
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Open(
            String FileName, UInt32 CreateOptions, UInt32 GrantedAccess,
            out Object FileNode, out Object FileDesc, out FileInfo FileInfo,
            out String NormalizedName)
        {
            FileNode = null;
            FileDesc = null;
            FileInfo = default(FileInfo);
            NormalizedName = null;
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Overwrite(
            Object FileNode, Object FileDesc, UInt32 FileAttributes,
            Boolean ReplaceFileAttributes, UInt64 AllocationSize, out FileInfo FileInfo)
        {
            FileInfo = default(FileInfo);
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual void Cleanup(
            Object FileNode, Object FileDesc, String FileName, UInt32 Flags)
        {
        }

        public virtual void Close(Object FileNode, Object FileDesc)
        {
        }

        public virtual Int32 Read(
            Object FileNode, Object FileDesc, IntPtr Buffer, UInt64 Offset, UInt32 Length,
            out UInt32 BytesTransferred)
        {
            BytesTransferred = 0;
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Write(
            Object FileNode, Object FileDesc, IntPtr Buffer, UInt64 Offset, UInt32 Length,
            Boolean WriteToEndOfFile, Boolean ConstrainedIo,
            out UInt32 BytesTransferred, out FileInfo FileInfo)
        {
            BytesTransferred = 0;
            FileInfo = default(FileInfo);
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Flush(Object FileNode, Object FileDesc, out FileInfo FileInfo)
        {
            FileInfo = default(FileInfo);
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 GetFileInfo(Object FileNode, Object FileDesc, out FileInfo FileInfo)
        {
            FileInfo = default(FileInfo);
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 SetBasicInfo(
            Object FileNode, Object FileDesc, UInt32 FileAttributes,
            UInt64 CreationTime, UInt64 LastAccessTime, UInt64 LastWriteTime, UInt64 ChangeTime,
            out FileInfo FileInfo)
        {
            FileInfo = default(FileInfo);
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 SetFileSize(
            Object FileNode, Object FileDesc, UInt64 NewSize, Boolean SetAllocationSize,
            out FileInfo FileInfo)
        {
            FileInfo = default(FileInfo);
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 CanDelete(Object FileNode, Object FileDesc, String FileName)
        {
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 Rename(
            Object FileNode, Object FileDesc, String FileName, String NewFileName,
            Boolean ReplaceIfExists)
        {
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 GetSecurity(
            Object FileNode, Object FileDesc, ref Byte[] SecurityDescriptor)
        {
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 SetSecurity(
            Object FileNode, Object FileDesc, AccessControlSections Sections,
            Byte[] SecurityDescriptor)
        {
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        // The OS lists a directory through ReadDirectoryEntry: each call gives the next entry
        // after Marker (null: from the start) and false once there is none left.
        public virtual Int32 ReadDirectory(
            Object FileNode, Object FileDesc, String Pattern, String Marker,
            IntPtr Buffer, UInt32 Length, out UInt32 BytesTransferred)
        {
            // WinFsp's default ReadDirectory fills Buffer by calling ReadDirectoryEntry until it
            // returns false; this stub answers STATUS_INVALID_DEVICE_REQUEST instead, so an
            // override of ReadDirectoryEntry alone does not make ReadDirectory work here.
            BytesTransferred = 0;
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Boolean ReadDirectoryEntry(
            Object FileNode, Object FileDesc, String Pattern, String Marker,
            ref Object Context, out String FileName, out FileInfo FileInfo)
        {
            FileName = null;
            FileInfo = default(FileInfo);
            return false;
        }

        public virtual Int32 GetReparsePointByName(
            String FileName, Boolean IsDirectory, ref Byte[] ReparseData)
        {
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }

        public virtual Int32 GetReparsePoint(
            Object FileNode, Object FileDesc, ref Byte[] ReparseData)
        {
            return NtStatus.STATUS_INVALID_DEVICE_REQUEST;
        }
    }
}
