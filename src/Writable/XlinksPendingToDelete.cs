/*
 * Remembers for a short time which xlink nodes are being deleted, keyed by node id with the UTC
 * time of the last lookup. Register adds an entry and starts a timer. Contains reports whether a
 * node is registered and refreshes its time. The timer removes the entry once 5000 ms pass without
 * a refresh, and Unregister removes it at once.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Codice.CM.Common;
using PlasticFs.Writable.Tree;


namespace PlasticFs.Writable
{
    internal class XlinksPendingToDelete
    {
        internal void Register(Node xlinkNode)
        {
            uint xlinkNodeId = xlinkNode.GetNodeId();
            // MinValue marks an entry never looked up, so the first timer check removes it unless
            // Contains refreshed it in between.
            mLastDeleteUtcTimeByXlinkNodeId[xlinkNodeId] = DateTime.MinValue;
            DeleteXlinkWhenDeletionOver(xlinkNodeId, mLastDeleteUtcTimeByXlinkNodeId);
        }

        internal void Unregister(Node xlinkNode)
        {
            uint xlinkNodeId = xlinkNode.GetNodeId();
            DateTime dummy;
            mLastDeleteUtcTimeByXlinkNodeId.TryRemove(xlinkNodeId, out dummy);
        }

        internal bool Contains(Node xlinkNode)
        {
            uint xlinkNodeId = xlinkNode.GetNodeId();
            DateTime lastTime;
            if (!mLastDeleteUtcTimeByXlinkNodeId.TryGetValue(xlinkNodeId, out lastTime))
                return false;

            // Each lookup refreshes the timestamp, keeping the entry alive while the deletion is
            // still in progress. Only an entry still present is refreshed, so one removed
            // meanwhile is not added back without its expiry timer.
            mLastDeleteUtcTimeByXlinkNodeId.TryUpdate(xlinkNodeId, DateTime.UtcNow, lastTime);
            return true;
        }

        static void DeleteXlinkWhenDeletionOver(
            uint xlinkNodeId,
            ConcurrentDictionary<uint, DateTime> lastDeleteUtcTimeByXlinkNodeId)
        {
            Task.Delay(mXlinkMaxDeletionLifeTimeMilliseconds).ContinueWith((t) =>
            {
                DateTime lastTime;
                // An entry already removed, e.g. by Unregister, ends the timer chain.
                if (!lastDeleteUtcTimeByXlinkNodeId.TryGetValue(xlinkNodeId, out lastTime))
                    return;

                // Removal happens only if the stored time is still the one just read; if Contains
                // refreshed it meanwhile, the check repeats after another 5000 ms.
                if (DateTime.UtcNow.Subtract(lastTime).TotalMilliseconds > mXlinkMaxDeletionLifeTimeMilliseconds
                    && RemoveIfValueNotChanged(xlinkNodeId, lastTime, lastDeleteUtcTimeByXlinkNodeId))
                    return;

                DeleteXlinkWhenDeletionOver(xlinkNodeId, lastDeleteUtcTimeByXlinkNodeId);
            });
        }

        static bool RemoveIfValueNotChanged(
            uint xlinkNodeId,
            DateTime lastTime,
            ConcurrentDictionary<uint, DateTime> lastDeleteUtcTimeByXlinkNodeId)
        {
            // Removing a KeyValuePair through ICollection on a ConcurrentDictionary removes the
            // key only when both key and value still match, atomically.
            return ((System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<uint, DateTime>>)
                lastDeleteUtcTimeByXlinkNodeId).Remove(
                    new System.Collections.Generic.KeyValuePair<uint, DateTime>(xlinkNodeId, lastTime));
        }

        private readonly ConcurrentDictionary<uint, DateTime> 
            mLastDeleteUtcTimeByXlinkNodeId =
                new ConcurrentDictionary<uint, DateTime>();

        const int mXlinkMaxDeletionLifeTimeMilliseconds = 5000;
    }
}
