/*
 * Holds a de-duplicated set of item-to-item bindings in which each side refers to its repository
 * and server through a one-byte index into a shared location table. Add turns each location into
 * an index through ItemLocationCache, which assigns new indices in first-seen order, and stores
 * the pair in a hash set that drops repeats. GetItemLocations returns the table ordered by index,
 * so position i of that array is the location that any LocationIndex of i means. The serializers
 * write both lists, BuildFromData rebuilds a collection from them, and Merge moves another
 * collection's bindings into this one's index space.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

namespace PlasticFs.Ml
{
    internal class BindedItemsCollection
    {
        internal int Count { get { return mBindings.Count; } }

        internal static BindedItemsCollection BuildEmpty()
        {
            return new BindedItemsCollection();
        }

        /// <summary>
        /// Each location keeps its list position as its index, so the list must be in the same
        /// order as the indices the bindings use. A repeated location makes Dictionary.Add in
        /// ItemLocationCache throw. Bindings repeated in the input are dropped by the hash set.
        /// </summary>
        internal static BindedItemsCollection BuildFromData(
            List<ItemLocation> itemLocations,
            List<BindedItems> bindedItemsList)
        {
            HashSet<BindedItems> bindings = new HashSet<BindedItems>(
                bindedItemsList, new BindedItemsEqualityComparer());
            return new BindedItemsCollection(itemLocations, bindings);
        }

        internal void Merge(BindedItemsCollection other)
        {
            // The other collection's indices mean nothing here, so each binding is turned back
            // into full locations and added again. For example, a location at index 0 there may
            // get index 3 here, or reuse an index this collection already gave it.
            ItemLocation[] otherLocations = other.GetItemLocations();
            foreach (BindedItems otherBindedItems in other.GetBindedItems())
            {
                ItemLocation mainItemLocation =
                    otherLocations[otherBindedItems.MainItem.LocationIndex];
                ItemLocation tiedItemLocation =
                    otherLocations[otherBindedItems.TiedItem.LocationIndex];
                                                           
                Add(mainItemLocation.RepId, mainItemLocation.Server, otherBindedItems.MainItem.ItemId,
                    tiedItemLocation.RepId, tiedItemLocation.Server, otherBindedItems.TiedItem.ItemId);
            }            
        }

        BindedItemsCollection() 
        { 
            mItemLocationCache = new ItemLocationCache();
            mBindings = new HashSet<BindedItems>(new BindedItemsEqualityComparer());
        }

        BindedItemsCollection(List<ItemLocation> itemLocations, HashSet<BindedItems> bindings)
        {
            mItemLocationCache = new ItemLocationCache(itemLocations);
            mBindings = bindings;
        }

        internal void Add(
           RepId mainItemRepId, string mainItemServer, uint mainItemId,
           RepId tiedItemRepId, string tiedItemServer, uint tiedItemId)
        {
            ItemLocation mainItemLocation = new ItemLocation(mainItemRepId, mainItemServer);
            ItemLocation tiedItemLocation = new ItemLocation(tiedItemRepId, tiedItemServer);

            // Both sides are indexed before the pair is built, so a location stays cached even
            // when the binding is a duplicate and is dropped. GetIndex throws if the table is
            // full.
            BindedItems bindedItems = new BindedItems(
                mItemLocationCache.GetIndex(mainItemLocation), mainItemId,
                mItemLocationCache.GetIndex(tiedItemLocation), tiedItemId);
            mBindings.Add(bindedItems);
        }

        internal ItemLocation[] GetItemLocations()
        {
            return mItemLocationCache.GetSortedList();
        }

        internal List<BindedItems> GetBindedItems()
        {
           // Copies the set into a new list in the set's enumeration order. The serializer cuts
           // its chunks out of this list by position.
           return mBindings.ToList();
        }

        readonly ItemLocationCache mItemLocationCache;
        readonly HashSet<BindedItems> mBindings;

        /// <summary>
        /// Two bindings are equal when both item ids and both location indices match, so the pair's
        /// order matters: A tied to B and B tied to A are kept as two entries.
        /// </summary>
        public class BindedItemsEqualityComparer : IEqualityComparer<BindedItems>
        {
            bool IEqualityComparer<BindedItems>.Equals(BindedItems x, BindedItems y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                return x.MainItem.ItemId == y.MainItem.ItemId
                    && x.TiedItem.ItemId == y.TiedItem.ItemId
                    && x.MainItem.LocationIndex == y.MainItem.LocationIndex
                    && x.TiedItem.LocationIndex == y.TiedItem.LocationIndex;
            }

            int IEqualityComparer<BindedItems>.GetHashCode(BindedItems obj)
            {
                // Only the item ids are hashed, which stays consistent with Equals because equal
                // bindings have equal ids. For main id 2 and tied id 3: (2 << 5) + 2 = 66, and 66
                // ^ 3 = 65.
                int hashcode = obj.MainItem.ItemId.GetHashCode();
                return ((hashcode << 5) + hashcode) ^ obj.TiedItem.ItemId.GetHashCode();
            }
        }

        /// <summary>
        /// Maps each distinct location to a byte index, using the same RepId and an ordinally equal
        /// server as the test. Indices are handed out as 0, 1, 2 in the order locations first
        /// arrive.
        /// </summary>
        class ItemLocationCache
        {
            internal ItemLocationCache() 
            {
                mCache = new Dictionary<ItemLocation, byte>(new ItemLocationEqualityComparer());
            }

            internal ItemLocationCache(List<ItemLocation> itemLocations)
            {
                mCache = new Dictionary<ItemLocation, byte>(new ItemLocationEqualityComparer());
                for (int i = 0; i < itemLocations.Count; i++)
                {
                    mCache.Add(itemLocations[i], (byte)i);
                }
            }

            internal byte GetIndex(ItemLocation obj)
            {
                byte index;
                if (mCache.TryGetValue(obj, out index))
                {
                    return index;
                }

                // The index is the count before insertion. The bindings and index files count
                // locations in one byte, so a 256th location is refused rather than wrapped to 0.
                if (mCache.Count == byte.MaxValue)
                {
                    throw new InvalidOperationException(string.Format(
                        "Cannot add more than {0} item locations.", byte.MaxValue));
                }

                index = (byte)mCache.Count;
                mCache.Add(obj, index);
                return index;
            }

            internal ItemLocation[] GetSortedList()
            {
                ItemLocation[] array = new ItemLocation[mCache.Count];

                // Both constructors and GetIndex assign indices 0 to Count-1 with no gaps, so each
                // slot of the array is filled once.
                foreach (ItemLocation current in mCache.Keys)
                {
                    short idx = mCache[current];
                    array[idx] = current;
                }

                return array;
            }

            readonly Dictionary<ItemLocation, byte> mCache;
        }
    }
}
