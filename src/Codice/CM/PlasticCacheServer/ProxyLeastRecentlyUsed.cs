using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.PlasticCacheServer
{
    /// <summary>
    /// The cached revisions by server, repository, revision and segment, ordered from the least
    /// to the most recently used, with their sizes. Safe to use from several threads.
    /// </summary>
    public class ProxyLeastRecentlyUsed
    {
        public class Entry
        {
            public string Server { get; }
            public RepId RepId { get; }
            public long RevId { get; }
            public ulong Segment { get; }
            public ulong SizeInBytes { get; internal set; }
            public DateTime LastUtcUse { get; internal set; }

            internal Entry(
                string server, RepId repId, long revId, ulong segment,
                ulong sizeInBytes, DateTime lastUtcUse)
            {
                Server = server;
                RepId = repId;
                RevId = revId;
                Segment = segment;
                SizeInBytes = sizeInBytes;
                LastUtcUse = lastUtcUse;
            }

            internal Entry Copy()
            {
                return new Entry(Server, RepId, RevId, Segment, SizeInBytes, LastUtcUse);
            }
        }

        /// <summary>
        /// A use older than the one recorded keeps the entry where it is (the disk walk uses
        /// DateTime.MinValue), so only newer uses make an entry more recently used.
        /// </summary>
        public void Use(
            string server,
            RepId repId,
            long revId,
            ulong rowNumInBlock,
            DateTime lastUtcUse,
            ulong sizeInBytes)
        {
            var key = (server, repId, revId, rowNumInBlock);

            lock (mSyncLock)
            {
                LinkedListNode<Entry> node;
                if (mEntriesByKey.TryGetValue(key, out node))
                {
                    mTotalSizeInBytes -= node.Value.SizeInBytes;
                    node.Value.SizeInBytes = sizeInBytes;
                    mTotalSizeInBytes += sizeInBytes;

                    if (lastUtcUse <= node.Value.LastUtcUse)
                        return;

                    node.Value.LastUtcUse = lastUtcUse;
                    mEntries.Remove(node);
                    Insert(node);
                    return;
                }

                node = new LinkedListNode<Entry>(new Entry(
                    server, repId, revId, rowNumInBlock, sizeInBytes, lastUtcUse));
                Insert(node);
                mEntriesByKey.Add(key, node);
                mTotalSizeInBytes += sizeInBytes;
            }
        }

        public bool Contains(string server, RepId repId, long revId, ulong segment)
        {
            lock (mSyncLock)
            {
                return mEntriesByKey.ContainsKey((server, repId, revId, segment));
            }
        }

        /// <summary>
        /// Removes the entry only if it was not used again after the given copy was taken, so a
        /// revision read meanwhile is kept.
        /// </summary>
        public bool Remove(Entry entry)
        {
            var key = (entry.Server, entry.RepId, entry.RevId, entry.Segment);

            lock (mSyncLock)
            {
                LinkedListNode<Entry> node;
                if (!mEntriesByKey.TryGetValue(key, out node))
                    return false;

                if (node.Value.LastUtcUse > entry.LastUtcUse)
                    return false;

                mEntries.Remove(node);
                mEntriesByKey.Remove(key);
                mTotalSizeInBytes -= node.Value.SizeInBytes;
                return true;
            }
        }

        /// <summary>
        /// Copies of the entries, the least recently used first.
        /// </summary>
        public List<Entry> GetEntries()
        {
            lock (mSyncLock)
            {
                List<Entry> result = new List<Entry>(mEntries.Count);
                foreach (Entry entry in mEntries)
                    result.Add(entry.Copy());
                return result;
            }
        }

        public ulong GetTotalSizeInBytes()
        {
            lock (mSyncLock)
            {
                return mTotalSizeInBytes;
            }
        }

        /// <summary>
        /// Uses come mostly in time order, so the place is searched from the most recent end,
        /// and the disk walk's DateTime.MinValue goes straight to the front.
        /// </summary>
        void Insert(LinkedListNode<Entry> node)
        {
            if (mEntries.First == null || node.Value.LastUtcUse <= mEntries.First.Value.LastUtcUse)
            {
                mEntries.AddFirst(node);
                return;
            }

            LinkedListNode<Entry> previous = mEntries.Last;
            while (previous.Value.LastUtcUse > node.Value.LastUtcUse)
                previous = previous.Previous;

            mEntries.AddAfter(previous, node);
        }

        ulong mTotalSizeInBytes;

        readonly LinkedList<Entry> mEntries = new LinkedList<Entry>();
        readonly Dictionary<(string, RepId, long, ulong), LinkedListNode<Entry>> mEntriesByKey =
            new Dictionary<(string, RepId, long, ulong), LinkedListNode<Entry>>();
        readonly object mSyncLock = new object();
    }
}
