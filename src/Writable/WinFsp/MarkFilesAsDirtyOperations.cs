/*
 * Collects change notifications as paths are created, deleted, updated or renamed, then sends them
 * as one batch through NotifyEventsWinFsp when Flush is called. Each mark appends to the shared
 * queue under mLock, so entries keep the order of the calls. Flush detaches the queue while
 * holding the lock and notifies outside it, so marking is not blocked while the host is being
 * notified.
 */
using System.Collections.Generic;

using static PlasticFs.Writable.MarkFilesAsDirty;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.WinFsp
{
    internal class MarkFilesAsDirtyOperations : IMarkFilesAsDirtyOperations
    {
        void IMarkFilesAsDirtyOperations.MarkAsCreatedPath(
            string relativePath, Node node)
        {
            lock (mLock)
            {
                mNotifyData.Add(new NotifyData(
                    relativePath, NotifyType.Created));
            }
        }

        void IMarkFilesAsDirtyOperations.MarkAsDeletedPath(string relativePath)
        {
            lock (mLock)
            {
                mNotifyData.Add(new NotifyData(
                    relativePath, NotifyType.Deleted));
            }
        }

        void IMarkFilesAsDirtyOperations.MarkAsUpdatedPath(
            string relativePath, Node node)
        {
            lock (mLock)
            {
                mNotifyData.Add(new NotifyData(
                    relativePath, NotifyType.Changed));
            }
        }

        void IMarkFilesAsDirtyOperations.MarkAsRenamedPath(
            string relativeOldPath, string relativeNewPath, Node node)
        {
            lock (mLock)
            {
                // Both halves of a rename are added in one locked block. They stay adjacent in the
                // batch, old path first, with no other entry between them.
                mNotifyData.Add(new NotifyData(
                    relativeOldPath, NotifyType.RenamedOldPath));

                mNotifyData.Add(new NotifyData(
                    relativeNewPath, NotifyType.RenamedNewPath));
            }
        }

        void IMarkFilesAsDirtyOperations.Flush()
        {
            List<NotifyData> data;

            lock (mLock)
            {
                // An empty queue returns without calling Notify, so a flush with nothing queued
                // never reaches the host.
                if (mNotifyData.Count == 0)
                    return;

                // Taking the list and replacing it under the lock gives this thread sole ownership
                // of the batch. Marks made afterwards go into the fresh list for the next flush.
                data = mNotifyData;

                mNotifyData = new List<NotifyData>();
            }

            // Called after the lock is released, so slow host notification does not hold up
            // threads that are marking paths.
            mNotifyEventsWinFsp.Notify(data);
        }

        internal MarkFilesAsDirtyOperations(
            NotifyEventsWinFsp notifyEventsWinFsp)
        {
            mNotifyEventsWinFsp = notifyEventsWinFsp;
        }

        readonly NotifyEventsWinFsp mNotifyEventsWinFsp;
        // The lock is its own object: mNotifyData is swapped by Flush, so a lock on the list
        // would let two threads add to the new list at once.
        readonly object mLock = new object();
        volatile List<NotifyData> mNotifyData = new List<NotifyData>();
    }
}
