/*
 * Implements IShowNotification without drawing anything: each call builds a panel Info object and
 * adds it to a NotificationQueue that RunTrayApplication hands to TrayApp. Info, warning, error,
 * workspace lock and cache messages share one path and differ by icon and localized text.
 * Locked-file and out-of-space notices carry a full local path built from the workspace and
 * repository paths. The queue locks each operation, so callers on any thread can add items while
 * the tray reads.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;

using PlasticFs.Gui;

namespace PlasticFs
{
    internal class ShowNotification : IShowNotification
    {
        internal ShowNotification()
        {
            mNotificationQueue = new NotificationQueue();
        }

        /// <summary>
        /// Keeps notifications in arrival order and drops an item equal to one still queued, so a
        /// repeated notice is queued once. TryPeek and DequeueAndDrop let a reader show the head
        /// item and remove it only afterwards.
        /// </summary>
        internal class NotificationQueue
        {
            internal void Enqueue(object notification)
            {
                lock (mSyncLock)
                {
                    // Contains walks the whole queue, so each add takes time linear in the queue's
                    // length.
                    if (mQueue.Contains(notification))
                        return;

                    mQueue.Enqueue(notification);
                }
            }

            internal void DequeueAndDrop()
            {
                lock (mSyncLock)
                {
                    // An empty queue has nothing to drop and raises no exception.
                    if (mQueue.Count <= 0)
                        return;

                    mQueue.Dequeue();
                }
            }

            internal bool TryPeek(out object notification)
            {
                lock (mSyncLock)
                {
                    if (mQueue.Count == 0)
                    {
                        notification = null;
                        return false;
                    }

                    notification = mQueue.Peek();
                    // A null item at the head is reported as false, like an empty queue.
                    return notification != null;
                }
            }

            readonly object mSyncLock = new object();
            readonly Queue<object> mQueue = new Queue<object>();
        }

        internal NotificationQueue GetNotificationQueue()
        {
            return mNotificationQueue;
        }

        void IShowNotification.ShowInfo(string title, string message)
        {
            ShowGenericNotification(
                GenericNotificationPanel.Info.Icon.Information, title, message);
        }

        void IShowNotification.ShowWarning(string title, string message)
        {
            ShowGenericNotification(
                GenericNotificationPanel.Info.Icon.Warning, title, message);
        }

        void IShowNotification.ShowError(string title, string message)
        {
            ShowGenericNotification(
                GenericNotificationPanel.Info.Icon.Error, title, message);
        }

        void IShowNotification.ShowLockedItemNotification(
            WorkspaceInfo wkInfo, string cmPath, string lockHolder)
        {
            if (mNotificationQueue == null)
                return;

            LockedItemNotificationPanel.Info notification =
                BuildLockItemNotification(wkInfo, cmPath, lockHolder);

            mNotificationQueue.Enqueue(notification);
        }

        /// <summary>
        /// Turns a repository path into a local one: /src/a.cs becomes \src\a.cs, then src\a.cs,
        /// and with ClientPath C:\wk gives C:\wk\src\a.cs. The leading separator is cut because
        /// Path.Combine returns a rooted second argument alone, dropping ClientPath. An empty
        /// cmPath makes Substring throw.
        /// </summary>
        static LockedItemNotificationPanel.Info BuildLockItemNotification(
            WorkspaceInfo wkInfo, string cmPath, string owner)
        {
            return new LockedItemNotificationPanel.Info(
                    Path.Combine(wkInfo.ClientPath,
                    cmPath.Replace('/',
                    Path.DirectorySeparatorChar).Substring(1)), owner);
        }

        void IShowNotification.ShowOutOfSpaceNotification(
            WorkspaceInfo wkInfo, string cmPath)
        {
            if (mNotificationQueue == null)
                return;

            OutOfDiskSpaceNotificationPanel.Info notification =
                BuildOutOfSpaceNotification(wkInfo, cmPath);

            mNotificationQueue.Enqueue(notification);
        }

        /// <summary>
        /// Uses the same path mapping as BuildLockItemNotification.
        /// </summary>
        static OutOfDiskSpaceNotificationPanel.Info BuildOutOfSpaceNotification(
            WorkspaceInfo wkInfo, string cmPath)
        {
            return new OutOfDiskSpaceNotificationPanel.Info(
                    Path.Combine(wkInfo.ClientPath,
                    cmPath.Replace('/',
                    Path.DirectorySeparatorChar).Substring(1)));
        }

        void IShowNotification.ShowWorkspaceLockedNotification(string wkName, LockingOperationType type)
        {
            // The operation type is mapped through WorkspaceLock to a localized name and placed in
            // the message next to the workspace name.
            string localizedOperation = Localization.Get().GetString(WorkspaceLock.GetLocalizationName(type));
            string message = Localization.Get().GetString(Localization.Name.WorkspaceLockedByAnOngoingOperationMessage, wkName, localizedOperation);
            ShowGenericNotification(
                GenericNotificationPanel.Info.Icon.Lock,
                Localization.Get().GetString(Localization.Name.WorkspaceLockedByAnOngoingOperationTitle),
                message);
        }

        void IShowNotification.ShowCacheCleanupTooBigNotification(
            ulong maxCacheSizeInBytes, ulong bytesToBeEvicted)
        {
            // Both byte counts become readable size strings before they go into the localized
            // message.
            string message = Localization.Get().GetString(
                Localization.Name.CacheCleanupTooBigNotificationMessage,
                SizeConverter.ConvertToSizeString((long)maxCacheSizeInBytes),
                SizeConverter.ConvertToSizeString((long)bytesToBeEvicted));

            ShowGenericNotification(
                GenericNotificationPanel.Info.Icon.FixedDrive,
                Localization.Get().GetString(Localization.Name.CacheCleanupTooBigNotificationTitle),
                message);
        }

        void IShowNotification.ShowCacheCleanupLowDiskSpaceNotification(
            ulong freeDiskSpaceInBytes, ulong bytesToBeEvicted)
        {
            string message = Localization.Get().GetString(
                Localization.Name.CacheCleanupLowDiskSpaceNotificationMessage,
                SizeConverter.ConvertToSizeString((long)freeDiskSpaceInBytes),
                SizeConverter.ConvertToSizeString((long)bytesToBeEvicted));

            ShowGenericNotification(
                GenericNotificationPanel.Info.Icon.FixedDrive,
                Localization.Get().GetString(Localization.Name.CacheCleanupLowDiskSpaceNotificationTitle),
                message);
        }

        /// <summary>
        /// Shared by the generic notices; the level only picks the icon.
        /// </summary>
        void ShowGenericNotification(
            GenericNotificationPanel.Info.Icon level, string title, string message)
        {
            if (mNotificationQueue == null)
                return;

            GenericNotificationPanel.Info notification =
                new GenericNotificationPanel.Info(level, title, message);

            mNotificationQueue.Enqueue(notification);
        }

        readonly NotificationQueue mNotificationQueue = new NotificationQueue();
    }
}
