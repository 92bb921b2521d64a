using System.Runtime.CompilerServices;
using System.Security.AccessControl;

namespace PlasticFs.Writable
{
    internal static class GrantedAccess
    {
        /// <summary>
        /// Returns true if granted access is read-only (doesn't contain any write content rights).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsReadAccess(FileSystemRights rights)
        {
            // Any right outside ReadAndExecute or Synchronize counts as non-read. For example
            // ReadAttributes alone passes, and adding WriteAttributes fails.
            return (rights & ~(FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize)) == 0;
        }

        /// <summary>
        /// Returns false if the match doesn't require opening the file stream and reading its content, so returns false when:
        /// - Only needs to read file attributes
        /// - Only needs to delete without FILE_DELETE_ON_CLOSE option
        /// - Only needs to change file attributes or ACLs
        /// - etc
        /// In these cases isn't neccessary to download the file object when a controlled file is opened. This kind of access patterns
        /// are used a lot by Windows Explorer which is awful when it has to download a bunch of files only to see the file attributes
        /// in Detail mode.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsFileContentNeeded(FileSystemRights rights)
        {
            return (rights & (
                FileSystemRights.ReadData |
                FileSystemRights.WriteData |
                FileSystemRights.AppendData |
                FileSystemRights.ExecuteFile)) != 0;
        }

        /// <summary>
        /// Returns true if granted access is only right to delete file without allowing opening a file
        /// for Read / Write data or extended data. Delete only access is used by ntfs's delete trick:
        /// Allows us to delete a file that will be deleted after close.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsOnlyDeleteAccess(FileSystemRights rights)
        {
            return rights == FileSystemRights.Delete;
        }

        /// <summary>
        /// Returns true if granted access gives rights to read directories contents or executable content.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsReadContentAllowed(FileSystemRights rights)
        {
            return (rights & (FileSystemRights.ExecuteFile | FileSystemRights.ListDirectory)) != 0;
        }

        /// <summary>
        /// Return a copy of granted rights with write data and append data rights removed
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static FileSystemRights RemoveWriteContentRights(FileSystemRights rights)
        {
            return rights & (~(FileSystemRights.WriteData | FileSystemRights.AppendData));
        }

        /// <summary>
        /// Returns true if granted access gives rights to create or modify files.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsWriteContentAllowed(FileSystemRights rights)
        {
            return (rights & (FileSystemRights.WriteData | FileSystemRights.AppendData)) != 0;
        }

        /// <summary>
        /// Maps a raw access mask, which may carry GENERIC_* bits, to specific FileSystemRights.
        /// The generic bits sit above FullControl, so they are expanded by hand.
        /// </summary>
        internal static FileSystemRights GetFileSystemRights(uint grantedAccess)
        {
            // Keeps only the specific and standard rights bits, which drops the four GENERIC_*
            // bits.
            uint genericMark = grantedAccess & (uint)FileSystemRights.FullControl;
            // TakeOwnership is stripped even when it was requested, so it never appears in the
            // result.
            FileSystemRights result = (FileSystemRights)(genericMark & (~(uint)FileSystemRights.TakeOwnership));

            // With no generic or other high bits present, the masked value already is the whole
            // answer.
            if (genericMark == grantedAccess)
            {
                return result;
            }

            // GENERIC_ALL returns at once. This expansion deliberately leaves out TakeOwnership,
            // matching the strip above.
            if ((grantedAccess & GENERIC_ALL) == GENERIC_ALL)
            {
                return result | (FileSystemRights.ReadAndExecute | FileSystemRights.Write |
                    FileSystemRights.ChangePermissions | FileSystemRights.Synchronize);
            }

            // Generic bits are independent, so several may combine. For example, read together
            // with write yields Read, Write, ChangePermissions and Synchronize.
            if ((grantedAccess & GENERIC_EXECUTE) == GENERIC_EXECUTE)
            {
                result |= (FileSystemRights.ReadData | FileSystemRights.ExecuteFile |
                    FileSystemRights.ReadAttributes | FileSystemRights.Synchronize);
            }

            if ((grantedAccess & GENERIC_WRITE) == GENERIC_WRITE)
            {
                result |= (FileSystemRights.Write | FileSystemRights.ChangePermissions | FileSystemRights.Synchronize);
            }

            if ((grantedAccess & GENERIC_READ) == GENERIC_READ)
            {
                result |= (FileSystemRights.Read | FileSystemRights.Synchronize);
            }

            return result;
        }

        /// <summary>
        /// These are the standard Win32 generic access bits, in the top nibble of the mask.
        /// </summary>
        const uint GENERIC_ALL = 0x10000000;
        const uint GENERIC_EXECUTE = 0x20000000;
        const uint GENERIC_WRITE = 0x40000000;
        const uint GENERIC_READ = 0x80000000;
    }
}
