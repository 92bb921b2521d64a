/*
 * Writes a BindedItemsCollection to a stream as a one-byte format version followed by the version
 * 1 layout, and reads it back. The layout is a one-byte location count, then each location as
 * repository id, module id and server string, then a 32-bit binding count, then 10 bytes per
 * binding: a location index byte and an item id for the main item, followed by the same for the
 * tied item. Serialization writes only the bindings from startIndex that fit under maxBytes and
 * reports how many it wrote. A caller can therefore split one collection across several files by
 * calling again with startIndex advanced by that count.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticFs.Ml
{
    internal static class BindedItemsSerialization
    {
        internal static void SerializeToStream(
            System.IO.Stream st, 
            BindedItemsCollection items,
            ulong maxBytes,
            int startIndex,
            out int serializedEntries)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(st);
            writer.WriteByte(CURRENT_VERSION);

            Serialize.Version_1(writer, items, maxBytes, startIndex, out serializedEntries);
        }

        internal static BindedItemsCollection DeserializeFromStream(System.IO.Stream st)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(st);
            byte version = reader.ReadByte();
            switch (version)
            {
                // Only version 1 can be read. Any other first byte throws NotSupportedException
                // before anything else is read.
                case CURRENT_VERSION:
                    return Deserialize.Version_1(reader);
                default:
                    throw new NotSupportedException(string.Format(
                        "Can't deserialize version {0}", version));
            }
        }

        static class Serialize
        {
            internal static void Version_1(
                PlasticBinaryWriter writer, 
                BindedItemsCollection collection,
                ulong maxBytes,
                int startIndex,
                out int serializedEntries)
            {
                // Every chunk repeats the whole location table, since the bindings in a chunk may
                // refer to any index.
                ItemLocation[] itemLocations = collection.GetItemLocations();
                List<BindedItems> bindings = collection.GetBindedItems();

                // startIndex must point at an existing binding, so an empty collection throws even
                // when startIndex is 0.
                if (bindings.Count <= startIndex)
                {
                    throw new IndexOutOfRangeException(string.Format(
                        "The start index '{0}' is beyond the list of binded items (count: {1})", 
                        startIndex, bindings.Count));
                }

                // A 256th location could not be recorded in the one-byte count written next.
                if (itemLocations.Length > 255)
                {
                    throw new InvalidOperationException(
                        string.Format("Cannot serialize {0} item locations, the max allowed is {1}.", 
                        itemLocations.Length, byte.MaxValue));
                }

                writer.WriteByte((byte)itemLocations.Length);
 
                foreach (ItemLocation itemLocation in itemLocations)
                {
                    writer.WriteUInt32(itemLocation.RepId.Id);
                    writer.WriteUInt32(itemLocation.RepId.DeprecatedModuleId);
                    writer.WriteString(itemLocation.Server);
                }

                // The added 4 bytes reserve room for the Int32 binding count, which is written
                // after the table.
                ulong currentPosition = (ulong)writer.Position + sizeof(int);

                if (currentPosition > maxBytes)
                {
                    throw new NotSupportedException("No space for bindings after the table.");
                }

                ulong availableSpaceForBindings = maxBytes - currentPosition;

                // Each binding takes 10 bytes (1 + 4 + 1 + 4). For example, with maxBytes 4194304
                // and the count field ending at byte 100, the remaining 4194204 bytes hold 419420
                // bindings. Fewer are written if fewer remain after startIndex.
                int entriesToWrite = Math.Min(
                    bindings.Count - startIndex, (int)(availableSpaceForBindings / 10));

                // This case indicates that there are bindings to save yet there's no room available.
                // It also implies the item locations are occupying more space than expected 
                // leaving no room for any BindedItems.
                if (entriesToWrite == 0)
                {
                    throw new NotSupportedException("No space for bindings after the table.");
                }

                writer.WriteInt32(entriesToWrite);

                for (int i = 0; i < entriesToWrite; i++)
                {
                    // Chunks are taken by position in the list from GetBindedItems, offset by
                    // startIndex.
                    BindedItems bindings_i = bindings[i + startIndex];

                    writer.WriteByte(bindings_i.MainItem.LocationIndex);
                    writer.WriteUInt32(bindings_i.MainItem.ItemId);
                    writer.WriteByte(bindings_i.TiedItem.LocationIndex);
                    writer.WriteUInt32(bindings_i.TiedItem.ItemId);
                }

                // A final check that the bytes actually written, table included, stayed within
                // maxBytes.
                if ((ulong)writer.Position > maxBytes)
                {
                    throw new InvalidOperationException(
                        "The serialized bindings file is greater than the size limit.");
                }

                // Set only after every check passed. The caller adds it to startIndex to get the
                // next chunk.
                serializedEntries = entriesToWrite;
            }
        }

        static class Deserialize
        {
            internal static BindedItemsCollection Version_1(PlasticBinaryReader reader)
            {
                // A single byte, so between 0 and 255 locations are read.
                int itemLocationsSize = reader.ReadByte();

                List<ItemLocation> itemLocations = 
                    new List<ItemLocation>(itemLocationsSize);

                for (int i = 0; i < itemLocationsSize; i++)
                {
                    UInt32 repId = reader.ReadUInt32();
                    UInt32 deprecatedModuleId = reader.ReadUInt32();
                    string server = reader.ReadString();

                    itemLocations.Add(new ItemLocation(
                        new RepId(repId, deprecatedModuleId), server));
                }

                int bindedItemsSize = reader.ReadInt32();
                // The serializer always writes a positive count, so a negative one marks corrupt
                // input.
                if (bindedItemsSize < 0)
                {
                    throw new InvalidDataException(string.Format(
                        "Invalid number of binded items: {0}", bindedItemsSize));
                }

                List<BindedItems> bindedItemsList = new List<BindedItems>();

                for (int i = 0; i < bindedItemsSize; i++)
                {
                    byte firstItemLocationIndex = reader.ReadByte();
                    UInt32 firstItemId = reader.ReadUInt32();
                    byte secondItemLocationIndex = reader.ReadByte();
                    UInt32 secondItemId = reader.ReadUInt32();

                    // Indices are checked against the table just read, so later lookups by index,
                    // such as the array access in Merge, stay inside it.
                    if (firstItemLocationIndex >= itemLocationsSize ||
                        secondItemLocationIndex >= itemLocationsSize)
                    {
                        throw new InvalidDataException(string.Format(
                            "Item location index out of range (locations: {0})", itemLocationsSize));
                    }

                    BindedItems item = new BindedItems(
                        firstItemLocationIndex, firstItemId,
                        secondItemLocationIndex, secondItemId);
                    bindedItemsList.Add(item);
                }

                // BuildFromData keeps the locations in the order read, so the indices still line
                // up. Bindings repeated in the stream collapse into one.
                return BindedItemsCollection.BuildFromData(itemLocations, bindedItemsList);
            }
        }

        const int CURRENT_VERSION = 1;
    }
}
