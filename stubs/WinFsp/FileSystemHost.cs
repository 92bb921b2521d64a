// Stand-in for WinFsp's Fsp.FileSystemHost: mounts a FileSystemBase at a mount point. Nothing is
// mounted on disk: the file system is kept by mount point for whoever plays the OS, which finds it
// with FileSystemHost.Find, calls its callbacks and reads the notifications it sent.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Fsp.Interop;

namespace Fsp
{
    public class FileSystemHost : IDisposable
    {
        public FileSystemHost(FileSystemBase FileSystem)
        {
            mFileSystem = FileSystem;
        }

        public UInt16 SectorSize { get; set; }
        public UInt16 SectorsPerAllocationUnit { get; set; }
        public UInt16 MaxComponentLength { get; set; }
        public UInt64 VolumeCreationTime { get; set; }
        public UInt32 VolumeSerialNumber { get; set; }
        public UInt32 FileInfoTimeout { get; set; }
        public Boolean CaseSensitiveSearch { get; set; }
        public Boolean CasePreservedNames { get; set; }
        public Boolean UnicodeOnDisk { get; set; }
        public Boolean PersistentAcls { get; set; }
        public Boolean ReparsePoints { get; set; }
        public Boolean ReparsePointsAccessCheck { get; set; }
        public Boolean PostCleanupWhenModifiedOnly { get; set; }
        public String FileSystemName { get; set; }

        public Int32 Mount(
            String MountPoint,
            Byte[] SecurityDescriptor = null,
            Boolean Synchronized = false,
            UInt32 DebugLog = 0)
        {
            Int32 result = Call(() => mFileSystem.Init(this));

            if (result < 0)
                return result;

            lock (mMounted)
            {
                if (mMounted.ContainsKey(MountPoint))
                    return NtStatus.STATUS_OBJECT_NAME_COLLISION;

                mMounted.Add(MountPoint, this);
            }

            mMountPoint = MountPoint;

            result = Call(() => mFileSystem.Mounted(this));

            if (result < 0)
                Remove();

            return result;
        }

        public void Unmount()
        {
            if (mMountPoint == null)
                return;

            mFileSystem.Unmounted(this);
            Remove();
        }

        public void Dispose()
        {
            Unmount();
        }

        public String MountPoint()
        {
            return mMountPoint;
        }

        public FileSystemBase FileSystem()
        {
            return mFileSystem;
        }

        public Int32 NotifyBegin(UInt32 Timeout)
        {
            return NtStatus.STATUS_SUCCESS;
        }

        public Int32 Notify(NotifyInfo[] NotifyInfoArray)
        {
            lock (mNotifications)
                mNotifications.AddRange(NotifyInfoArray);

            return NtStatus.STATUS_SUCCESS;
        }

        public Int32 NotifyEnd()
        {
            return NtStatus.STATUS_SUCCESS;
        }

        // The process that made the current operation. The OS player sets it for the operations
        // it makes on this thread (SetOperationProcessId); otherwise it is this process.
        public static UInt32 GetOperationProcessId()
        {
            return mOperationProcessId != 0 ?
                mOperationProcessId : (UInt32)Process.GetCurrentProcess().Id;
        }

        // OS side: the host mounted at MountPoint, or null.
        public static FileSystemHost Find(String MountPoint)
        {
            lock (mMounted)
            {
                FileSystemHost result;
                return mMounted.TryGetValue(MountPoint, out result) ? result : null;
            }
        }

        // OS side: the content of a file under a mount point, read through its volume's callbacks
        // as the OS reads one (open, read, cleanup, close); null when no volume holds the path or
        // the volume refuses the open.
        public static Byte[] ReadAllBytes(String FileName)
        {
            FileSystemHost host = null;

            lock (mMounted)
            {
                foreach (KeyValuePair<String, FileSystemHost> mounted in mMounted)
                    if (FileName.StartsWith(mounted.Key + System.IO.Path.DirectorySeparatorChar))
                        host = mounted.Value;
            }

            if (host == null)
                return null;

            FileSystemBase fileSystem = host.mFileSystem;
            Object fileNode, fileDesc;
            FileInfo fileInfo;
            String normalizedName;

            if (fileSystem.Open(FileName.Substring(host.mMountPoint.Length), 0, GENERIC_READ,
                    out fileNode, out fileDesc, out fileInfo, out normalizedName) < 0)
                return null;

            IntPtr buffer = Marshal.AllocHGlobal((Int32)fileInfo.FileSize + 1);

            try
            {
                UInt32 read;
                if (fileSystem.Read(fileNode, fileDesc, buffer, 0, (UInt32)fileInfo.FileSize, out read) < 0)
                    read = 0;

                Byte[] result = new Byte[read];
                Marshal.Copy(buffer, result, 0, (Int32)read);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                fileSystem.Cleanup(fileNode, fileDesc, null, 0);
                fileSystem.Close(fileNode, fileDesc);
            }
        }

        // OS side: the process that makes the operations on this thread (0: this process).
        public static void SetOperationProcessId(UInt32 ProcessId)
        {
            mOperationProcessId = ProcessId;
        }

        // OS side: the notifications sent since the last call.
        public NotifyInfo[] TakeNotifications()
        {
            lock (mNotifications)
            {
                NotifyInfo[] result = mNotifications.ToArray();
                mNotifications.Clear();
                return result;
            }
        }

        Int32 Call(Func<Int32> callback)
        {
            try
            {
                return callback();
            }
            catch (Exception ex)
            {
                return mFileSystem.ExceptionHandler(ex);
            }
        }

        void Remove()
        {
            lock (mMounted)
                mMounted.Remove(mMountPoint);

            mMountPoint = null;
        }

        const UInt32 GENERIC_READ = 0x80000000;

        readonly FileSystemBase mFileSystem;
        readonly List<NotifyInfo> mNotifications = new List<NotifyInfo>();
        String mMountPoint;

        [ThreadStatic]
        static UInt32 mOperationProcessId;

        static readonly Dictionary<String, FileSystemHost> mMounted =
            new Dictionary<String, FileSystemHost>();
    }
}
