/*
 * Holds a main Item and a tied Item, each built from a location index and an id.
 */
namespace PlasticFs.Ml;

internal class BindedItems
{
    internal readonly Item MainItem;
    internal readonly Item TiedItem;

    /// <summary>
    /// Equals a byte plus a uint per item, 1 + 4 bytes, times two items.
    /// </summary>
    internal const int Size = 10;

    internal BindedItems(
        byte mainItemLocationIndex,
        uint mainItemId,
        byte tiedItemLocationIndex,
        uint tiedItemId)
    {
        MainItem = new Item(mainItemLocationIndex, mainItemId);
        TiedItem = new Item(tiedItemLocationIndex, tiedItemId);
    }
}
