/*
 * Locks a checked-out revision on the server when the repository's lock rule covers it. Lock
 * returns without locking when the repository has no rule, the checkout branch is excluded, or the
 * path does not match the rule's lockable patterns. Otherwise it builds a single-item lock request
 * and TryLockItem sends it.
 */
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.CM.Common.Lock;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer.Lock;

namespace PlasticFs.Writable
{
    internal class LockItem : ILockItem
    {
        void ILockItem.Lock(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            RevisionInfo revInfo,
            string cmPath,
            BranchInfo coBranch)
        {
            IItemHandler itemHandler =
                CmConnection.Get().GetItemHandler(
                    mount.RepSpec.Server);

            LockRule lockRule = itemHandler.GetLockRule(mount.RepSpec.Name);

            if (lockRule == null)
                return;

            if (LockExcludeBranches.IsExcludedBranch(coBranch, lockRule))
                return;

            ExtendedLockRepItem lockItem = new ExtendedLockRepItem(
                revInfo.ItemId, revInfo.Id, -1, mount.GetRelativeCmPath(cmPath));

            LockedFilesFilter lockedFilesFilter =
                new LockedFilesFilter(lockRule.Rules);

            if (!lockedFilesFilter.IsLockable(lockItem.CmPath))
                return;

            var lockSource = new ExtendedLockRepSource();
            lockSource.BranchId = coBranch.Id;
            // The workspace is identified by its name and id joined with a colon.
            lockSource.WorkspaceName = wkInfo.Name + ":" + wkInfo.Id;
            lockSource.LockItems = new ExtendedLockRepItem[] { lockItem };

            TryLockItem(
                itemHandler,
                RepositorySpecResolverProvider.Get().GetRepInfo(mount.RepSpec),
                lockSource);
        }

        /// <summary>
        /// Tries the extended lock call first. If the server reports that call as not supported, it
        /// falls back to the older LockItems call with a converted request; copied items cannot be
        /// expressed there and raise an exception instead. Any other error is rethrown.
        /// </summary>
        private static void TryLockItem(
            IItemHandler itemHandler,
            RepositoryInfo repInfo,
            ExtendedLockRepSource lockSource)
        {
            try
            {
                itemHandler.LockExtendedItems(repInfo.Id,
                    lockSource, LockOptions.WaitAndThrow);
            }
            catch (System.Exception ex)
            {
                if (!NotSupportedMethod.IsNotSupportedMethodError(ex))
                    throw;

                if (ExtendedLockRepItemConverter.ContainsCopiedItems(lockSource.LockItems))
                    throw new System.Exception("LOCK_COPIED_ITEMS_NOT_SUPPORTED");

                itemHandler.LockItems(repInfo.Id,
                    ExtendedLockRepItemConverter.
                        ConvertExtendedLockRepSourceToLockRepSource(lockSource));
            }
        }
    }
}
