/*
 * Maps each open item by its own node id and keeps a second map from a target node id to that item
 * id, so an item can be found from either side. Add inserts into both maps, and Dictionary.Add
 * throws on a duplicate key.
 */
using System.Collections.Generic;

namespace PlasticFs.Writable.Dynamic
{
    internal class CacheOpenItems<T>
    {
        internal void Add(uint targetNodeId, uint itemNodeId, T payload)
        {
            mOpenItems.Add(itemNodeId, payload);
            mItemsForTarget.Add(targetNodeId, itemNodeId);
        }

        internal bool IsOpen(uint nodeId)
        {
            return mOpenItems.ContainsKey(nodeId);
        }

        internal void Remove(uint nodeId)
        {
            // This is a linear scan for the target that points at nodeId. The loop breaks right
            // after the removal, so the modified dictionary is never enumerated again.
            foreach (KeyValuePair<uint, uint> item in mItemsForTarget)
            {
                if (nodeId == item.Value)
                {
                    mItemsForTarget.Remove(item.Key);
                    break;
                }
            }

            mOpenItems.Remove(nodeId);
        }

        internal bool TryGetValue(uint nodeId, out T value)
        {
            return mOpenItems.TryGetValue(nodeId, out value);
        }

        internal bool TryGetValueByTarget(uint targetNodeId, out T value)
        {
            value = default(T);

            // Both lookups must succeed; a target entry without its item yields false.
            return mItemsForTarget.TryGetValue(targetNodeId, out uint itemNodeId) &&
                mOpenItems.TryGetValue(itemNodeId, out value);
        }

        readonly Dictionary<uint, T> mOpenItems = new Dictionary<uint, T>();
        readonly Dictionary<uint, uint> mItemsForTarget = new Dictionary<uint, uint>();
    }
}
