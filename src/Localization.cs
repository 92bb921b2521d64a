/*
 * Maps each Name key to a fixed English message and hands out one shared instance of that table.
 * Get creates the instance lazily under a lock. The private constructor fills the dictionary once,
 * and afterwards the two GetString overloads only read it. GetString with just a key returns the
 * stored text unchanged. The overload with arguments runs the text through string.Format, so
 * placeholders such as {0} are filled only on that path. A key with no entry yields a marker
 * string instead of an exception.
 */
using System.Collections.Generic;

namespace PlasticFs
{
    /// <summary>
    /// The constructor adds one entry for each member of Name, in the order the members are
    /// declared. A new member without a matching Add falls back to the marker text. A second Add
    /// for the same key makes Dictionary.Add throw ArgumentException, so construction, and with it
    /// Get, fails.
    /// </summary>
    internal class Localization
    {
        /// <summary>
        /// Returns the single shared instance and creates it on the first call. The lock is taken
        /// on every call, not just the first, so the null check and the assignment cannot
        /// interleave between threads and at most one instance is stored. If the constructor
        /// throws, mInstance stays null and the next call tries again.
        /// </summary>
        internal static Localization Get()
        {
            lock (mSyncLock)
            {
                if (mInstance == null)
                {
                    mInstance = new Localization();
                }
                return mInstance;
            }
        }

        /// <summary>
        /// Returns the stored text as is, with no formatting, so placeholders stay literal:
        /// GetString(Name.OutOfDiskSpaceText) still contains '{0}'. A call that passes only a key
        /// binds to this overload rather than to the params one, because C# prefers the form that
        /// needs no params expansion.
        /// </summary>
        internal string GetString(Name key)
        {
            string translation;
            if (mTranslations.TryGetValue(key, out translation))
            {
                return translation;
            }
            // The enum value is boxed and formatted with its ToString, which gives the member
            // name. A member Foo with no entry would give "UNLOCALIZED_KEY: Foo". An int cast to
            // Name that matches no member prints as its bare number.
            return string.Format("UNLOCALIZED_KEY: {0}", key);
        }

        /// <summary>
        /// Fills the stored template with args through string.Format. Index N in a template needs
        /// at least N+1 arguments, or string.Format throws FormatException. Extra arguments are
        /// ignored, and one index may appear several times. For example,
        /// WorkspaceLockedByAnOngoingOperationMessage with ("wk", "merge") gives "An existing merge
        /// operation has locked the workspace 'wk'. Please wait for the merge operation to finish."
        /// </summary>
        internal string GetString(Name key, params object[] args)
        {
            string translation;
            if (mTranslations.TryGetValue(key, out translation))
            {
                return string.Format(translation, args);
            }
            // On a missing key the args are dropped and the same marker as the one-argument
            // overload comes back, so no FormatException can arise here.
            return string.Format("UNLOCALIZED_KEY: {0}", key);
        }

        /// <summary>
        /// Keys into the translation table. The int values start at 0 and follow declaration order,
        /// so inserting a member renumbers every member after it. The constructor adds entries by
        /// member name, so its Add calls keep matching.
        /// </summary>
        public enum Name: int
        {
            // App-level strings
            ApplicationName,

            // Tray icon menu items
            ExitMenuItem,
            MountedWorkspacesMenuItem,
            OpenInExplorerMenuIem,
            ShowStatsMenuItem,
            UnmountMenuItem,

            // "Show stats" form
            MissingVfsStatsErrorMessage,
            PressCtrlCToCopy,

            // Workspace mount messages
            DirectoryExistsAndNotEmpty,
            NonEmptyDirectoryRenamedOnMountTitle,
            NonEmptyDirectoryRenamedOnMount,
            UnableToUseAlreadyExistingPathAsMountPoint,
            UnableToUseRootDirOfAlreadyExistingDrive,
            WarnSwitchToDifferentRepository,

            // "Item locked" form
            ItemLockedTitle,
            ItemLockedBy,
            CopyPathButton,
            LetMeEditButton,

            // "Out of disk space" form
            OutOfDiskSpaceTitle,
            OutOfDiskSpaceText,

            // Error form
            GenericErrorTitle,
            /// <summary>
            /// Unlike the other titles in this group, this one takes the workspace name as {0}, so
            /// it needs the params overload to show a filled-in title.
            /// </summary>
            CouldNotStartWorkspaceErrorTitle,
            RunDynamicWorkspacesThreadLoopCrashedErrorTitle,
            CopyMessageButton,

            // WinFSP download & install
            InstallWinFspAskForConfirmation,
            InstallWinFspDeclined,
            InstallWinFspTimedOut,
            InstallWinFspSuccess,
            InstallWinFspError,
            UninstallWinFspError,
            WinFspVersionIsTooOld,
            UpgradeWinFspAskForConfirmation,

            // Notifications
            CantOperateWithItemUnderXlinkNotificationTitle,
            CantOperateWithItemUnderXlinkNotificationMessage,
            CantCheckoutItemNotificationTitle,
            CantCheckoutItemNoWorkingBranchNotificationMessage,
            CantCheckoutItemWorkspaceBusyNotificationMessage,
            CantCheckoutItemUnexpectedErrorNotificationMessage,
            CantOpenLocalContentNotificationTitle,
            CantOpenLocalContentNotificationMessage,
            CantMoveItemNotificationTitle,
            CantMoveItemDifferentMountPointsNotificationMessage,
            CantMoveItemNoWorkingBranchNotificationMessage,
            CantMoveItemPrivateParentsCantBeAddedNotificationMessage,
            CantMoveItemIsXlinkNotificationMessage,
            CantMoveItemIsVirtualFileNotificationMessage,
            CantDeleteItemNotificationTitle,
            CantDeleteItemNoWorkingBranchNotificationMessage,
            CantDeleteItemUnexpectedErrorNotificationMessage,
            CantHandleSpecialEditForItemNotificationTitle,
            CantHandleSpecialEditForItemNoWorkingBranchNotificationMessage,
            CantUnlockItemNotificationTitle,
            CantUnlockItemNotificationMessage,
            CantUnlockItemsUnderPathNotificationMessage,
            CantOpenFileNotificationTitle,
            WorkspaceLockedByAnOngoingOperationTitle,
            WorkspaceLockedByAnOngoingOperationMessage,
            CantChangeSelectorNotificationTitle,
            CantChangeSelectorGenericErrorMessage,
            CantChangeSelectorPendingChangesErrorMessage,
            /// <summary>
            /// Short lowercase operation words with no placeholders, such as 'merge' or 'set
            /// selector'. Being lowercase, they read correctly when inserted mid-sentence, for
            /// example as the {1} argument of WorkspaceLockedByAnOngoingOperationMessage.
            /// </summary>
            LockingOperationTypeNone,
            LockingOperationTypeAdd,
            LockingOperationTypeApplyLocalChanges,
            LockingOperationTypeCheckin,
            LockingOperationTypeCheckout,
            LockingOperationTypeCopy,
            LockingOperationTypeDelete,
            LockingOperationTypeIncomingChanges,
            LockingOperationTypeMerge,
            LockingOperationTypeMove,
            LockingOperationTypeRebase,
            LockingOperationTypeRevert,
            LockingOperationTypeSetSelector,
            LockingOperationTypeStatus,
            LockingOperationTypeTest,
            LockingOperationTypeUndelete,
            LockingOperationTypeUndo,
            LockingOperationTypeUpdate,
            LockingOperationTypeWorkspaceTree,
            /// <summary>
            /// Both cache cleanup messages take two values, {0} and {1}, and insert them exactly as
            /// given. The table does no size formatting of its own, so callers pass ready-made text
            /// such as "20 GB".
            /// </summary>
            CacheCleanupTooBigNotificationTitle,
            CacheCleanupTooBigNotificationMessage,
            CacheCleanupLowDiskSpaceNotificationTitle,
            CacheCleanupLowDiskSpaceNotificationMessage,
            UnresolvedXlinkNotificationTitle,
            UnresolvedXlinkNotificationMessage,
            /// <summary>
            /// Each Failed message ends with an extra placeholder put directly after the closing
            /// quote of the last path, so the caller supplies any separator along with the detail
            /// text.
            /// </summary>
            AddExclusionPathSuccessTitle,
            AddExclusionPathSuccessMessage,
            AddExclusionPathFailedTitle,
            AddExclusionPathFailedMessage,
            RemoveExclusionPathSuccessTitle,
            RemoveExclusionPathSuccessMessage,
            RemoveExclusionPathFailedTitle,
            RemoveExclusionPathFailedMessage,
            MoveExclusionPathSuccessTitle,
            MoveExclusionPathSuccessMessage,
            MoveExclusionPathFailedTitle,
            MoveExclusionPathFailedMessage,
            AddExclusionPathAskForConfirmation,
            RemoveExclusionPathAskForConfirmation,
            UpdateExclusionPathAskForConfirmation,
            WarnAnotherAntivirusEnabledTitle,
            WarnAnotherAntivirusEnabledMessage,
            /// <summary>
            /// MainApp.Main reads this key with the one-argument overload when the mount point
            /// manager cannot be enabled.
            /// </summary>
            WinFspMountPointManagerIsDisabled,
            /// <summary>
            /// The FirstRun keys take two paths, {0} and {1}. The confirmation text also takes {2}
            /// as a separator, and the failure text takes {2} as a trailing detail.
            /// </summary>
            AddExclusionPathAskForConfirmationFirstRun,
            AddExclusionPathFirstRunFailedTitle,
            AddExclusionPathFirstRunFailedMessage,
            AddExclusionPathFirstRunSuccessTitle,
            AddExclusionPathFirstRunSuccessMessage,
            InstalledApplicationShortcutTitle,
            InstalledApplicationShortcutMessage,
            InstallFailedApplicationShortcutMessage,
        }

        #region Private stuff

        /// <summary>
        /// Private, so instances come only from Get. Builds the whole table in one pass, and the
        /// dictionary is never written after this returns. The Add calls follow the enum's
        /// declaration order, which makes a missing or repeated key easy to spot when members
        /// change.
        /// </summary>
        private Localization()
        {
            mTranslations = new Dictionary<Name, string>();
            mTranslations.Add(Name.ApplicationName, "PlasticFS");
            mTranslations.Add(Name.ExitMenuItem, "Exit");
            mTranslations.Add(Name.MountedWorkspacesMenuItem, "Mounted workspaces");
            mTranslations.Add(Name.OpenInExplorerMenuIem, "Open in Explorer");
            mTranslations.Add(Name.ShowStatsMenuItem, "Show stats");
            mTranslations.Add(Name.UnmountMenuItem, "Unmount");
            // {0} is the path of the file that could not be found. The rest of the sentence is
            // fixed text.
            mTranslations.Add(Name.MissingVfsStatsErrorMessage, "Could not find file {0}. Maybe you are using an old version of PlasticFS, or the 'WkConfigDif' key in your client.conf is outdated.");
            mTranslations.Add(Name.PressCtrlCToCopy, "(You can press CTRL+C now to copy this text)");
            // {0} is the workspace name and {1} is the directory, e.g. ("wk", "D:\\wk") gives
            // "Cannot mount workspace 'wk' because the directory 'D:\\wk' already exists and it's
            // not empty!".
            mTranslations.Add(Name.DirectoryExistsAndNotEmpty, "Cannot mount workspace '{0}' because the directory '{1}' already exists and it's not empty!");
            mTranslations.Add(Name.NonEmptyDirectoryRenamedOnMountTitle, "Directory moved from mount path");
            // {0} is the attempted mount path and {1} is the name the existing directory was
            // renamed to. Both are quoted in the output.
            mTranslations.Add(Name.NonEmptyDirectoryRenamedOnMount, "Tried to mount at path '{0}', but it was not empty. Existing directory renamed as '{1}'.");
            // {2} is appended after a colon at the very end, e.g. ("wk", "D:\\wk", "denied") ends
            // the text with ": denied".
            mTranslations.Add(Name.UnableToUseAlreadyExistingPathAsMountPoint, "Cannot mount workspace '{0}' because the path '{1}' already exists and can't be used: {2}");
            mTranslations.Add(Name.UnableToUseRootDirOfAlreadyExistingDrive, "Cannot mount workspace '{0}' because '{1}' is the root directory of a drive letter already in use. Choose a free drive letter and try again.");
            // Takes four arguments: workspace, old repository, new repository and path, in that
            // order. With fewer than four, string.Format throws.
            mTranslations.Add(Name.WarnSwitchToDifferentRepository, "You have switched your workspace '{0}' to a different repository (from '{1}' to '{2}'). The files/projects opened by external applications (VStudio, Rider, etc) under the path '{3}' will not be reloaded with the new content. If you have any of them opened, please reload it manually.");
            mTranslations.Add(Name.ItemLockedTitle, "The file is locked");
            mTranslations.Add(Name.ItemLockedBy, "Locked by");
            mTranslations.Add(Name.CopyPathButton, "Copy path");
            mTranslations.Add(Name.LetMeEditButton, "Let me edit anyway");
            mTranslations.Add(Name.OutOfDiskSpaceTitle, "Out of disk space");
            // {0} is the file that could not be written.
            mTranslations.Add(Name.OutOfDiskSpaceText, "Cannot write to file '{0}' because the filesystem cache ran out of disk space. Free some space and try again.");
            mTranslations.Add(Name.GenericErrorTitle, "There was an unexpected error!");
            mTranslations.Add(Name.CouldNotStartWorkspaceErrorTitle, "Could not start workspace '{0}'");
            mTranslations.Add(Name.RunDynamicWorkspacesThreadLoopCrashedErrorTitle, "'RunDynamicWorkspaces' thread loop crashed");
            mTranslations.Add(Name.CopyMessageButton, "Copy message");
            mTranslations.Add(Name.InstallWinFspAskForConfirmation, "WinFSP is not currently installed on your system. PlasticFS will try to install it automatically. Continue?");
            mTranslations.Add(Name.InstallWinFspDeclined, "PlasticFS cannot work without a valid setup of WinFSP, and thus will now exit.");
            mTranslations.Add(Name.InstallWinFspTimedOut, "Waited the maximum amount of time for WinFSP to be installed without success.");
            mTranslations.Add(Name.InstallWinFspSuccess, "WinFSP was successfully installed on your system!");
            mTranslations.Add(Name.InstallWinFspError, "WinFSP is not installed on your system and it couldn't be installed automatically: '{0}'");
            mTranslations.Add(Name.UninstallWinFspError, "WinFSP couldn't be uninstalled automatically. You can try to uninstall it in the Windows Control Panel.");
            mTranslations.Add(Name.WinFspVersionIsTooOld, "An old version of WinFSP is installed on your system, an update is required. This is likely because you updated PlasticFS. You need to uninstall WinFSP, restart the computer and launch PlasticFS again.");
            mTranslations.Add(Name.UpgradeWinFspAskForConfirmation, "An old version of WinFSP is installed on your system. PlasticFS will try to upgrade it automatically. Continue?");
            // {0} is a verb that reads after "Can't", e.g. "delete" gives "Can't delete item".
            mTranslations.Add(Name.CantOperateWithItemUnderXlinkNotificationTitle, "Can't {0} item");
            // Four slots: ("delete", "a.txt", "X", "Y") gives "Could not delete item 'a.txt'
            // because it's X 'Y'.".
            mTranslations.Add(Name.CantOperateWithItemUnderXlinkNotificationMessage, "Could not {0} item '{1}' because it's {2} '{3}'.");
            mTranslations.Add(Name.CantCheckoutItemNotificationTitle, "Can't checkout item");
            mTranslations.Add(Name.CantCheckoutItemNoWorkingBranchNotificationMessage, "Could not checkout item '{0}' because there is no working branch (most likely your workspace is pointing to a label).");
            mTranslations.Add(Name.CantCheckoutItemWorkspaceBusyNotificationMessage, "Could not checkout item '{0}' because the workspace is busy. Try again in a few seconds.");
            // {1} follows a colon, so it is meant to carry the error text, e.g. ("a.txt", "boom")
            // ends with ": boom".
            mTranslations.Add(Name.CantCheckoutItemUnexpectedErrorNotificationMessage, "Could not checkout item '{0}' because of an unexpected error: {1}");
            mTranslations.Add(Name.CantOpenLocalContentNotificationTitle, "Can't open locally stored file");
            mTranslations.Add(Name.CantOpenLocalContentNotificationMessage, "There was an error opening file '{0}' from the local cache: {1}");
            mTranslations.Add(Name.CantMoveItemNotificationTitle, "Can't move item");
            mTranslations.Add(Name.CantMoveItemDifferentMountPointsNotificationMessage, "Could not move item '{0}' to a different mount point. Plastic SCM does not allow moving items across Xlinks.");
            mTranslations.Add(Name.CantMoveItemNoWorkingBranchNotificationMessage, "Could not move item '{0}' because there is no working branch (most likely your workspace is pointing to a label).");
            mTranslations.Add(Name.CantMoveItemPrivateParentsCantBeAddedNotificationMessage, "Could not move item '{0}' because the destination directory is private and it could not be added automatically.");
            mTranslations.Add(Name.CantMoveItemIsXlinkNotificationMessage, "Could not move item '{0}' because it is an Xlink.");
            mTranslations.Add(Name.CantMoveItemIsVirtualFileNotificationMessage, "Moving special files directly handled by PlasticFS is not allowed (file '{0}').");
            mTranslations.Add(Name.CantDeleteItemNotificationTitle, "Can't delete item");
            mTranslations.Add(Name.CantDeleteItemNoWorkingBranchNotificationMessage, "Could not delete item '{0}' because there is no working branch (most likely your workspace is pointing to a label).");
            mTranslations.Add(Name.CantDeleteItemUnexpectedErrorNotificationMessage, "Could not delete item '{0}' because of an unexpected error: {1}");
            mTranslations.Add(Name.CantHandleSpecialEditForItemNotificationTitle, "Can't handle IDE edit on file");
            mTranslations.Add(Name.CantHandleSpecialEditForItemNoWorkingBranchNotificationMessage, "Some IDEs such as Visual Studio edit files in a specific manner, involving moves and renames instead of overwriting the content. PlasticFS could not handle these operations for item '{0}' because there is no working branch (most likely your workspace is pointing to a label).");
            mTranslations.Add(Name.CantUnlockItemNotificationTitle, "Can't unlock item(s)");
            mTranslations.Add(Name.CantUnlockItemNotificationMessage, "Could not release lock for item '{0}': {1}");
            mTranslations.Add(Name.CantUnlockItemsUnderPathNotificationMessage, "Could not release locks under path '{0}': {1}");
            mTranslations.Add(Name.CantOpenFileNotificationTitle, "Can't open file");
            mTranslations.Add(Name.WorkspaceLockedByAnOngoingOperationTitle, "Workspace locked by an ongoing operation");
            // {1} appears twice in the sentence, so one argument fills both spots, and {0} sits
            // between them.
            mTranslations.Add(Name.WorkspaceLockedByAnOngoingOperationMessage, "An existing {1} operation has locked the workspace '{0}'. Please wait for the {1} operation to finish.");
            mTranslations.Add(Name.CantChangeSelectorNotificationTitle, "Can't change workspace selector");
            mTranslations.Add(Name.CantChangeSelectorGenericErrorMessage, "There was an error processing workspace selector change: {0}");
            mTranslations.Add(Name.CantChangeSelectorPendingChangesErrorMessage, "There are pending changes in the workspace. If you want to change your workspace configuration, you must first checkin, undo, or shelve your pending changes.");
            mTranslations.Add(Name.LockingOperationTypeNone, "unspecified");
            mTranslations.Add(Name.LockingOperationTypeAdd, "add");
            mTranslations.Add(Name.LockingOperationTypeApplyLocalChanges, "apply local changes");
            mTranslations.Add(Name.LockingOperationTypeCheckin, "checkin");
            mTranslations.Add(Name.LockingOperationTypeCheckout, "checkout");
            mTranslations.Add(Name.LockingOperationTypeCopy, "copy");
            mTranslations.Add(Name.LockingOperationTypeDelete, "delete");
            mTranslations.Add(Name.LockingOperationTypeIncomingChanges, "incoming changes");
            mTranslations.Add(Name.LockingOperationTypeMerge, "merge");
            mTranslations.Add(Name.LockingOperationTypeMove, "move");
            mTranslations.Add(Name.LockingOperationTypeRebase, "rebase");
            mTranslations.Add(Name.LockingOperationTypeRevert, "revert");
            mTranslations.Add(Name.LockingOperationTypeSetSelector, "set selector");
            mTranslations.Add(Name.LockingOperationTypeStatus, "status");
            mTranslations.Add(Name.LockingOperationTypeTest, "test");
            mTranslations.Add(Name.LockingOperationTypeUndelete, "undelete");
            mTranslations.Add(Name.LockingOperationTypeUndo, "undo");
            mTranslations.Add(Name.LockingOperationTypeUpdate, "update");
            mTranslations.Add(Name.LockingOperationTypeWorkspaceTree, "workspace tree");
            mTranslations.Add(Name.CacheCleanupTooBigNotificationTitle, "Cache grew too big!");
            // e.g. ("20 GB", "4 GB") gives "The cache exceeded its limit of 20 GB. PlasticFS is
            // going to evict 4 GB of the oldest content from the cache. ...".
            mTranslations.Add(Name.CacheCleanupTooBigNotificationMessage, "The cache exceeded its limit of {0}. PlasticFS is going to evict {1} of the oldest content from the cache. If you see this notification too often, consider increasing the cache size.");
            mTranslations.Add(Name.CacheCleanupLowDiskSpaceNotificationTitle, "Too low disk space!");
            mTranslations.Add(Name.CacheCleanupLowDiskSpaceNotificationMessage, "There are only {0} free in your drive. PlasticFS is going to evict {1} of the oldest content from the cache. You might start experiencing performance drops because of this. Consider freeing up drive space, or moving the cache to a different drive.");
            mTranslations.Add(Name.UnresolvedXlinkNotificationTitle, "Can't resolve Xlink");
            // Two lines joined by \n. The second line joins {1}, {2} and {3} with '@', so (n, 5,
            // "a", "b") gives "Name: n" and then "Changeset: 5@a@b".
            mTranslations.Add(Name.UnresolvedXlinkNotificationMessage, "Name: {0}\nChangeset: {1}@{2}@{3}");
            mTranslations.Add(Name.AddExclusionPathSuccessTitle, "Path exclusion rule added to Windows Defender");
            mTranslations.Add(Name.AddExclusionPathSuccessMessage, "The following path exclusion rule was added to Windows Defender: '{0}'");
            mTranslations.Add(Name.AddExclusionPathFailedTitle, "Unable to add rule to Windows Defender");
            // {1} follows the closing quote with no space, so passing "" ends the text at the
            // quote. Any detail text needs its own leading separator, e.g. ": denied".
            mTranslations.Add(Name.AddExclusionPathFailedMessage, "Could not add the following path exclusion rule to Windows Defender: '{0}'{1}");
            mTranslations.Add(Name.RemoveExclusionPathSuccessTitle, "Path exclusion rule removed from Windows Defender");
            mTranslations.Add(Name.RemoveExclusionPathSuccessMessage, "The following path exclusion rule was removed from Windows Defender: '{0}'");
            mTranslations.Add(Name.RemoveExclusionPathFailedTitle, "Unable to remove rule from Windows Defender");
            mTranslations.Add(Name.RemoveExclusionPathFailedMessage, "Could not remove the following path exclusion rule from Windows Defender: '{0}'{1}");
            mTranslations.Add(Name.MoveExclusionPathSuccessTitle, "Path exclusion rule updated in Windows Defender");
            // Old path first, then new path, joined by " -> ".
            mTranslations.Add(Name.MoveExclusionPathSuccessMessage, "The following path exclusion rule was moved in Windows Defender: '{0}' -> '{1}'");
            mTranslations.Add(Name.MoveExclusionPathFailedTitle, "Unable to update rule in Windows Defender");
            // Same layout as the other Failed messages: the two paths, then {2} attached straight
            // after the last quote.
            mTranslations.Add(Name.MoveExclusionPathFailedMessage, "Could not move the following path exclusion rule in Windows Defender: '{0}' -> '{1}'{2}");
            mTranslations.Add(Name.AddExclusionPathAskForConfirmation, "PlasticFS would like to add the following path exclusion rule to Windows Defender for the sake of better performance. Do you agree with adding this exclusion path rule? : '{0}'");
            mTranslations.Add(Name.RemoveExclusionPathAskForConfirmation, "PlasticFS would like to remove the following path exclusion rule from Windows Defender in case it was previously added, since this path is not under PlasticFS anymore . Do you agree with the removal of this exclusion path rule? : '{0}'");
            // The two quoted paths at the end come in old -> new order, matching the move messages
            // above.
            mTranslations.Add(Name.UpdateExclusionPathAskForConfirmation, "PlasticFS would like to update the following path exclusion rule from Windows Defender in case it was previously added, since the workspace was moved. Do you agree with the following rule update? : '{0}' -> '{1}'");
            mTranslations.Add(Name.WarnAnotherAntivirusEnabledTitle, "Detected third-party antivirus");
            mTranslations.Add(Name.WarnAnotherAntivirusEnabledMessage, "PlasticFS detected an antivirus different than Windows Defender. You might want to add exclusion rules for your workspaces, the PlasticFS executable '{0}' and your local cache path '{1}' as well.");
            mTranslations.Add(Name.WinFspMountPointManagerIsDisabled, "WinFSP capability to use the Mount Point Manager is disabled. This won't prevent PlasticFS from working, but some applications relying on the Mount Point Manager might fail to run properly inside the dynamic workspace tree.");
            // {2} comes before each quoted path, so a newline passed as {2} puts each path on its
            // own line. ("A", "B", "\n") ends with ": " followed by a line 'A' and a line 'B'.
            mTranslations.Add(Name.AddExclusionPathAskForConfirmationFirstRun, "PlasticFS would like to add the following exclusion rules to Windows Defender for the sake of better performance. Do you agree with adding these exclusion rules? : {2}'{0}'{2}'{1}'");
            mTranslations.Add(Name.AddExclusionPathFirstRunFailedTitle, "Unable to add rules to Windows Defender");
            // {2} is attached right after the second quoted path, as in the single-path Failed
            // messages.
            mTranslations.Add(Name.AddExclusionPathFirstRunFailedMessage, "Could not add the following exclusion rules to Windows Defender: '{0}', '{1}'{2}");
            mTranslations.Add(Name.AddExclusionPathFirstRunSuccessTitle, "Exclusion rules added to Windows Defender");
            mTranslations.Add(Name.AddExclusionPathFirstRunSuccessMessage, "The following exclusion rules were added to Windows Defender: '{0}', '{1}'");
            mTranslations.Add(Name.InstalledApplicationShortcutTitle, "Install PlasticFS shortcut in user's startup programs");
            mTranslations.Add(Name.InstalledApplicationShortcutMessage, "PlasticFS successfully installed on user's startup program group. PlasticFS will now automatically run on user's logon.");
            // {0} follows a colon and carries the failure text.
            mTranslations.Add(Name.InstallFailedApplicationShortcutMessage, "Failed installing PlasticFS on user's startup program group: {0}");
        }

        /// <summary>
        /// Guards the creation of mInstance in Get. It is static so that every caller locks the
        /// same object.
        /// </summary>
        private static readonly object mSyncLock = new object();

        /// <summary>
        /// Keyed by Name. It is filled only in the constructor and only read by the GetString
        /// overloads.
        /// </summary>
        private readonly Dictionary<Name, string> mTranslations;

        /// <summary>
        /// Null until the first Get call completes. After that, every Get returns this same object.
        /// </summary>
        private static Localization mInstance;

        #endregion
    }
}
