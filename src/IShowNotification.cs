/*
 * Declares the notices the program raises: titled info, warning and error messages, plus notices
 * for a locked item, a full disk, a locked workspace and cache cleanup. Each notice carries the
 * data its message needs.
 */
using Codice.CM.Common;

namespace PlasticFs
{
    /// <summary>
    /// What the file system and its helpers tell the user, from any thread.
    /// </summary>
    internal interface IShowNotification
    {
        void ShowInfo(string title, string message);
        void ShowWarning(string title, string message);
        void ShowError(string title, string message);
        void ShowLockedItemNotification(WorkspaceInfo wkInfo, string cmPath, string lockHolder);
        void ShowOutOfSpaceNotification(WorkspaceInfo wkInfo, string cmPath);
        void ShowWorkspaceLockedNotification(string wkName, LockingOperationType type);
        /// <summary>
        /// Both values are byte counts, as is freeDiskSpaceInBytes below.
        /// </summary>
        void ShowCacheCleanupTooBigNotification(ulong maxCacheSizeInBytes, ulong bytesToBeEvicted);
        void ShowCacheCleanupLowDiskSpaceNotification(ulong freeDiskSpaceInBytes, ulong bytesToBeEvicted);
    }
}
