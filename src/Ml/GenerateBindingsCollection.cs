/*
 * Turns a list of item access records into bindings by pairing each record with the one just
 * before it. A pair becomes a binding from the earlier item to the later one when the two items
 * differ and the later access comes no more than maxTimeToCorrelateFileAccesses after the earlier.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace PlasticFs.Ml
{
    internal static class GenerateBindingsCollection
    {
        static readonly ILog mLog = LogManager.GetLogger("PredictiveDownloadGenerateBindingsCollection");

        internal static BindedItemsCollection ForRepository(
            List<Writable.RecordItemAccess.ItemAccess> records,
            TimeSpan maxTimeToCorrelateFileAccesses)
        {
            mLog.DebugFormat("About to generate bindings from {0} records...", records.Count);
            BindedItemsCollection bindedItemsCollection = BindedItemsCollection.BuildEmpty();

            int itemAccessIndex = 0;
            // itemAccessIndex trails i by one, so each record is compared only with the record
            // right before it. With a 2 s limit and accesses A at 10.0 s, A at 10.5 s, B at 11.0 s
            // and C at 14.0 s: A→A is skipped as equal, A→B at 0.5 s is bound, and B→C at 3 s is
            // too far apart. Fewer than two records give an empty collection.
            for (int i = 1; i < records.Count; i++)
            {
                Writable.RecordItemAccess.ItemAccess itemAccess_i = records[i];
                Writable.RecordItemAccess.ItemAccess itemAccess_0 = records[itemAccessIndex++];

                // A record whose time is earlier than its predecessor's is skipped, so
                // out-of-order records never form a binding.
                if (!AreItemAccessesEqual(itemAccess_0, itemAccess_i) &&
                    itemAccess_i.AccessTime >= itemAccess_0.AccessTime &&
                    itemAccess_i.AccessTime - itemAccess_0.AccessTime <= maxTimeToCorrelateFileAccesses)
                {
                    bindedItemsCollection.Add(
                        itemAccess_0.RepId,
                        itemAccess_0.Server,
                        (uint)itemAccess_0.ItemId,
                        itemAccess_i.RepId,
                        itemAccess_i.Server,
                        (uint)itemAccess_i.ItemId);
                }
            }
            return bindedItemsCollection;
        }

        internal static bool AreItemAccessesEqual(
            Writable.RecordItemAccess.ItemAccess l, Writable.RecordItemAccess.ItemAccess r)
        {
            // Servers are compared ignoring case here, while ItemLocationEqualityComparer compares
            // them ordinally when the binding's locations are indexed.
            return l.ItemId == r.ItemId
                && l.RepId.Equals(r.RepId)
                && string.Equals(l.Server, r.Server, StringComparison.OrdinalIgnoreCase);
        }
    }
}
