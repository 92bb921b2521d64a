/*
 * Releases locks on items on the server when the repository has a lock rule that applies. Both
 * entry points fetch the item handler for the repository's server and its lock rule. They stop
 * when there is no rule or the rule excludes the branch, and they send only paths that the rule's
 * LockedFilesFilter calls lockable. UnlockItem sends one item with EditLockType.UnLock, while
 * UnlockItems handles each mount's candidate list in turn with EditLockType.UnLockRec.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Lock;
using Codice.Client.Common;
using Codice.CM.Interfaces;

namespace PlasticFs.Writable
{
    internal class UnlockItem : IUnlockItem
    {
        void IUnlockItem.UnlockItem(
            RepositorySpec repSpec,
            string repCmPath,
            long itemId,
            BranchInfo currentBranch)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repSpec.Server);

            LockRule lockRule = itemHandler.GetLockRule(repSpec.Name);

            if (lockRule == null)
                return;

            if (LockExcludeBranches.IsExcludedBranch(currentBranch, lockRule))
                return;

            if (!new LockedFilesFilter(lockRule.Rules).IsLockable(repCmPath))
                return;

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            LockRepItem[] locks = new LockRepItem[1];
            locks[0] = new LockRepItem(itemId, repCmPath);

            // A null branch is sent as -1.
            long br = currentBranch != null ? currentBranch.Id : -1L;

            itemHandler.EditLockedItems(
                repInfo.Id, br, locks, EditLockType.UnLock);
        }

        void IUnlockItem.UnlockItems(List<MountUnlockCandidates> candidates)
        {
            // A null list means there is nothing to unlock.
            if (candidates == null)
                return;

            foreach (MountUnlockCandidates candidate in candidates)
            {
                UnlockMountCandidates(candidate);
            }
        }

        static void UnlockMountCandidates(MountUnlockCandidates candidates)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(candidates.RepSpec.Server);

            LockRule lockRule = itemHandler.GetLockRule(candidates.RepSpec.Name);

            if (lockRule == null)
                return;

            if (LockExcludeBranches.IsExcludedBranch(candidates.Branch, lockRule))
                return;

            LockRepItem[] locks = GetLocks(candidates.Items, 
                new LockedFilesFilter(lockRule.Rules));

            // No server call is made when the filter leaves no items.
            if (locks.Length == 0)
                return;

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(candidates.RepSpec);

            long br = candidates.Branch != null ? candidates.Branch.Id : -1L;

            itemHandler.EditLockedItems(
                repInfo.Id, br, locks, EditLockType.UnLockRec);
        }

        /// <summary>
        /// Keeps the input order; an empty input gives an empty array.
        /// </summary>
        static LockRepItem[] GetLocks(List<LockRepItem> items, LockedFilesFilter filter)
        {
            List<LockRepItem> locks = new List<LockRepItem>();

            foreach(LockRepItem item in items)
            {
                if (!filter.IsLockable(item.CmPath))
                    continue;

                locks.Add(item);
            }

            return locks.ToArray();
        }
    }
}
