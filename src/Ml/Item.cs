/*
 * An item id paired with the one-byte index of its location in a location table.
 */
namespace PlasticFs.Ml
{
    internal class Item
    {
        internal readonly byte LocationIndex;
        internal readonly uint ItemId;

        internal Item(byte locationIndex, uint itemId)
        {
            LocationIndex = locationIndex;
            ItemId = itemId;
        }
    }
}
