/*
 * Gives each distinct item a dense uint index, in the order items are first added, next to a fixed
 * table of locations that items point to by byte index. It can be built from a plain item array or
 * from bindings, taking the main and then the tied item of each, and a repeated item keeps its
 * first index. Lookups go both ways: from index to item through mItems, and from item or location
 * to index through the reverse dictionaries.
 */
using System.Collections.Generic;

namespace PlasticFs.Ml
{
    internal class FileIndex
    {
        private readonly ItemLocation[] mItemLocations;

        internal static FileIndex CreateFromItems(
            ItemLocation[] itemLocations,
            Item[] items)
        {
            return new FileIndex(itemLocations, items);
        }

        internal static FileIndex CreateFromBindings(
            ItemLocation[] itemLocations,
            List<BindedItems> bindings)
        {
            return new FileIndex(itemLocations, bindings);
        }
            
        FileIndex(
            ItemLocation[] itemLocations,
            Item[] items)
        {
            mItemLocations = itemLocations;

            // Field initializers, including mLocationReverseIndex declared further down, run
            // before this body, so the dictionaries already exist here. A location repeated in the
            // array makes Dictionary.Add throw.
            for (int i = 0; i < itemLocations.Length; ++i)
            {
                mLocationReverseIndex.Add(itemLocations[i], (byte)i);
            }
                
            foreach (Item item in items)
            {
                AddItem(item);
            }
        }

        FileIndex(
            ItemLocation[] itemLocations,
            List<BindedItems> bindings)
        {
            mItemLocations = itemLocations;

            for (int i = 0; i < itemLocations.Length; ++i)
            {
                mLocationReverseIndex.Add(itemLocations[i], (byte)i);
            }

            // For bindings A→B and B→C the items get indices A = 0, B = 1 and C = 2. AddItem skips
            // B's second appearance.
            foreach (BindedItems bindedItem in bindings)
            {
                AddItem(bindedItem.MainItem);
                AddItem(bindedItem.TiedItem);
            }
        }

        /// <summary>
        /// There is no range check: an index at or above Count() throws ArgumentOutOfRangeException
        /// from the list.
        /// </summary>
        internal Item GetItem(uint i)
        {
            return mItems[(int)i];
        }

        internal List<Item> GetItemsByIndex(List<uint> indices)
        {
            List<Item> items = new List<Item>(indices.Count);
            foreach (uint i in indices)
            {
                items.Add(mItems[(int)i]);
            }
            return items;
        }

        internal bool TryGetItemIndex(Item item, out uint i)
        {
            return mItemReverseIndex.TryGetValue(item, out i);
        }

        internal bool TryGetItemLocationIndex(ItemLocation itemLocation, out byte i)
        {
            return mLocationReverseIndex.TryGetValue(itemLocation, out i);
        }

        internal uint Count()
        {
            return (uint)mItems.Count;
        }

        /// <summary>
        /// Returns the live list, not a copy, so adding to it would break its match with
        /// mItemReverseIndex.
        /// </summary>
        internal List<Item> GetItems()
        {
            return mItems;
        }

        internal ItemLocation[] GetItemLocations()
        {            
            return mItemLocations;
        }

        /// <summary>
        /// The new index is the list count before insertion, so indices run 0, 1, 2 with no gaps
        /// and GetItem(i) returns the item stored under i.
        /// </summary>
        private void AddItem(Item item)
        {
            if (mItemReverseIndex.ContainsKey(item))
            {
                return;
            }

            uint itemIndex = (uint)mItems.Count;
            mItems.Add(item);
            mItemReverseIndex.Add(item, itemIndex);
        }

        private readonly Dictionary<ItemLocation, byte> mLocationReverseIndex =
            new Dictionary<ItemLocation, byte>(new ItemLocationEqualityComparer());

        private class ItemEqualityComparer : IEqualityComparer<Item>
        {
            bool IEqualityComparer<Item>.Equals(Item x, Item y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                // Two distinct Item objects with the same item id and location index count as one
                // item.
                return x.ItemId == y.ItemId
                    && x.LocationIndex == y.LocationIndex;
            }

            int IEqualityComparer<Item>.GetHashCode(Item obj)
            {
                return (int)obj.ItemId; // Good enough since item ids are sequential
            }
        }

        private readonly List<Item> mItems = new List<Item>();
        private readonly Dictionary<Item, uint> mItemReverseIndex 
            = new Dictionary<Item, uint>(new ItemEqualityComparer());
    }
}
