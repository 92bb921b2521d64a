/*
 * Writes a FileIndex to a stream as a one-byte format version plus the version 1 layout, and reads
 * it back. The layout is a one-byte location count, then each location as repository id, module id
 * and server string, then a 32-bit item count, then 5 bytes per item: its location index and its
 * item id. Items are written in index order and read back in that order through CreateFromItems,
 * so each item gets back the index it had.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticFs.Ml
{
    internal static class FileIndexSerialization
    {
        internal static void SerializeToStream(
            System.IO.Stream stream, FileIndex fileIndex)
        {
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);

            writer.WriteByte(CURRENT_VERSION);

            Serialize.Version_1(writer, fileIndex);
        }

        internal static FileIndex DeserializeFromStream(System.IO.Stream stream)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            // Only version 1 is readable. Any other first byte throws NotSupportedException.
            byte version = reader.ReadByte();
            switch (version)
            {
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
                PlasticBinaryWriter writer, FileIndex fileIndex)
            {
                ItemLocation[] itemLocations = fileIndex.GetItemLocations();
                // The count is one byte, matching the byte-sized LocationIndex that each item
                // carries.
                writer.WriteByte((byte)itemLocations.Length);
                foreach (var itemLocation in itemLocations)
                {
                    writer.WriteUInt32(itemLocation.RepId.Id);
                    writer.WriteUInt32(itemLocation.RepId.DeprecatedModuleId);
                    writer.WriteString(itemLocation.Server);
                }

                List<Item> items = fileIndex.GetItems();
                writer.WriteInt32(items.Count);
                foreach (Item item in items)
                {
                    writer.WriteByte(item.LocationIndex);
                    writer.WriteUInt32(item.ItemId);
                }
            }
        }

        static class Deserialize
        {
            internal static FileIndex Version_1(PlasticBinaryReader reader)
            {
                // Read as a byte, so at most 255 locations come back.
                int itemLocationsSize = reader.ReadByte();

                ItemLocation[] itemLocations = new ItemLocation[itemLocationsSize];

                for (int i = 0; i < itemLocationsSize; i++)
                {
                    UInt32 repId = reader.ReadUInt32();
                    UInt32 deprecatedModuleId = reader.ReadUInt32();
                    string server = reader.ReadString();

                    itemLocations[i] = new ItemLocation(
                        new RepId(repId, deprecatedModuleId), server);
                }

                int itemsSize = reader.ReadInt32();
                // The serializer writes a list's Count, so a negative value marks corrupt input.
                if (itemsSize < 0)
                {
                    throw new InvalidDataException(string.Format(
                        "Invalid number of items: {0}", itemsSize));
                }

                List<Item> items = new List<Item>();

                for (int i = 0; i < itemsSize; i++)
                {
                    byte itemLocationIndex = reader.ReadByte();
                    UInt32 itemId = reader.ReadUInt32();

                    // Each item's location index must fall inside the table just read.
                    if (itemLocationIndex >= itemLocationsSize)
                    {
                        throw new InvalidDataException(string.Format(
                            "Item location index out of range (locations: {0})", itemLocationsSize));
                    }

                    items.Add(new Item(itemLocationIndex, itemId));
                }

                // CreateFromItems indexes the items in stream order. An item repeated in the
                // stream keeps only its first index, so [X, X, Y] gives X = 0 and Y = 1.
                return FileIndex.CreateFromItems(itemLocations, items.ToArray());
            }
        }

        const int CURRENT_VERSION = 1;
    }
}
