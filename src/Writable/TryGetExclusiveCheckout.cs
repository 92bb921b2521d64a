/*
 * Takes a lock on an item through the given ILockItem and reports whether it worked; a failure
 * becomes a log entry and a user notification rather than an exception. A CmException whose key
 * message is ITEMS_ALREADY_LOCKED leads to a locked-item notification built from its arguments.
 * Any other exception leads to a generic can't-checkout error showing the path and the message.
 */
using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using System;

namespace PlasticFs.Writable
{
    internal static class TryGetExclusiveCheckout
    {
        internal static bool Try(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            RevisionInfo revInfo,
            string cmPath,
            BranchInfo coBranch,
            ILockItem lockItem,
            IShowNotification showNotification)
        {
            try
            {
                lockItem.Lock(wkInfo, mount, revInfo, cmPath, coBranch);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Could not get exclusive checkout for item '{0}': {1}",
                    cmPath, ex.Message);

                // The stack trace is logged only when debug logging is on.
                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                CmException itemAlreadyLockedException = ex as CmException;

                if (itemAlreadyLockedException != null &&
                    itemAlreadyLockedException.KeyMessage == "ITEMS_ALREADY_LOCKED")
                {
                    // The casts assume the exception arguments are an object array whose first
                    // element is a string; that element is replaced with the result of
                    // RemoveWkIdFromWkName.
                    object[] errorArguments = (object[])itemAlreadyLockedException.GetExceptionArguments();
                    errorArguments[0] =
                        Codice.CM.WorkspaceServer.Lock.ItemsLocker.RemoveWkIdFromWkName((string)errorArguments[0]);

                    showNotification.ShowLockedItemNotification(
                        wkInfo,
                        cmPath,
                        Codice.CM.WorkspaceServer.Lock.ItemsLocker.ExtractSeidInfoFromLockMessage(
                            (string)((object[])itemAlreadyLockedException.GetExceptionArguments())[0]));
                    return false;
                }

                // Every failure path returns false after notifying, so callers only see the
                // boolean.
                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantCheckoutItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantCheckoutItemUnexpectedErrorNotificationMessage,
                        cmPath,
                        ex.Message));
                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
