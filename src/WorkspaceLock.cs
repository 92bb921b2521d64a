/*
 * Helpers for the workspace lock, which is held as the id of the locking process, with 0 meaning
 * unlocked. An operation may run when the workspace is unlocked or when it comes from the locking
 * process. The kind of running operation is read from a plastic.lck.operation node under the
 * workspace config directory. It is then mapped to a localization name for messages such as the
 * one ShowNotification builds.
 */
using System;
using System.IO;

using Codice.CM.Common;
using PlasticFs.Writable;
using PlasticFs.Writable.Tree;

namespace PlasticFs
{
    internal static class WorkspaceLock
    {
        internal const int None = 0;

        internal static bool IsLocked(int lockingProcessId)
        {
            return lockingProcessId != None;
        }

        /// <summary>
        /// Example: lockingProcessId 0 lets any caller through, while 1234 lets only
        /// operationProcessId 1234 through.
        /// </summary>
        internal static bool IsOperationAllowed(int lockingProcessId, int operationProcessId)
        {
            if (!IsLocked(lockingProcessId))
                return true;

            return lockingProcessId == operationProcessId;
        }

        /// <summary>
        /// None, and any value without its own case, falls to LockingOperationTypeNone.
        /// </summary>
        internal static Localization.Name GetLocalizationName(LockingOperationType type)
        {
            switch (type)
            {
                case LockingOperationType.Add:
                    return Localization.Name.LockingOperationTypeAdd;
                case LockingOperationType.ApplyLocalChanges:
                    return Localization.Name.LockingOperationTypeApplyLocalChanges;
                case LockingOperationType.Checkin:
                    return Localization.Name.LockingOperationTypeCheckin;
                case LockingOperationType.Checkout:
                    return Localization.Name.LockingOperationTypeCheckout;
                case LockingOperationType.Copy:
                    return Localization.Name.LockingOperationTypeCopy;
                case LockingOperationType.Delete:
                    return Localization.Name.LockingOperationTypeDelete;
                case LockingOperationType.IncomingChanges:
                    return Localization.Name.LockingOperationTypeIncomingChanges;
                case LockingOperationType.Merge:
                    return Localization.Name.LockingOperationTypeMerge;
                case LockingOperationType.Move:
                    return Localization.Name.LockingOperationTypeMove;
                case LockingOperationType.Rebase:
                    return Localization.Name.LockingOperationTypeRebase;
                case LockingOperationType.Revert:
                    return Localization.Name.LockingOperationTypeRevert;
                case LockingOperationType.SetSelector:
                    return Localization.Name.LockingOperationTypeSetSelector;
                case LockingOperationType.Status:
                    return Localization.Name.LockingOperationTypeStatus;
                case LockingOperationType.Test:
                    return Localization.Name.LockingOperationTypeTest;
                case LockingOperationType.Undelete:
                    return Localization.Name.LockingOperationTypeUndelete;
                case LockingOperationType.Undo:
                    return Localization.Name.LockingOperationTypeUndo;
                case LockingOperationType.Update:
                    return Localization.Name.LockingOperationTypeUpdate;
                case LockingOperationType.Workspace_Tree:
                    return Localization.Name.LockingOperationTypeWorkspaceTree;
                default:
                    return Localization.Name.LockingOperationTypeNone;
            }
        }

        /// <summary>
        /// Finds the operation node in the writable tree. Its content lives in a local file named
        /// by node id, and that text is parsed as an enum name or number. A missing node gives
        /// None, and so does any exception, such as an unreadable file or text that does not parse,
        /// so callers see an error the same way as no operation.
        /// </summary>
        internal static LockingOperationType ReadLockingOperationType(
            Node root, WorkspaceLocalFiles localFiles)
        {
            try
            {
                string wkConfigDir = Codice.Client.Common.ClientConfig.Get().GetWkConfigDir();
                Node wkConfigDirNode = root.GetChildByName(wkConfigDir);
                Node lockOpNode = wkConfigDirNode.GetChildByName("plastic.lck.operation");

                if (lockOpNode == null)
                    return LockingOperationType.None;

                string readLockOpPath = localFiles.GetPathForFile(lockOpNode.GetNodeId());

                using (FileStream fs = BuildFileStream.Build(
                    readLockOpPath, FileMode.Open, FileAccess.Read))
                using (StreamReader sr = new StreamReader(fs))
                {
                    string lockOpStr = sr.ReadToEnd();
                    return (LockingOperationType)Enum.Parse(
                        typeof(LockingOperationType), lockOpStr);
                }
            }
            catch
            {
                return LockingOperationType.None;
            }
        }
    }
}
