/*
 * Identifies where items live: a repository id on a named server. ItemLocationEqualityComparer
 * treats two locations as equal when their RepIds are equal and their server strings match
 * ordinally. That lets the dictionaries in BindedItemsCollection and FileIndex give each location
 * a single index.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace PlasticFs.Ml
{
    internal class ItemLocation
    {
        internal readonly RepId RepId;
        internal readonly string Server;

        internal ItemLocation(RepId repId, string server)
        {
            RepId = repId;
            Server = server;
        }
    }

    internal class ItemLocationEqualityComparer : IEqualityComparer<ItemLocation>
    {
        bool IEqualityComparer<ItemLocation>.Equals(ItemLocation x, ItemLocation y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (!x.RepId.Equals(y.RepId))
            {
                return false;
            }

            return string.Equals(x.Server, y.Server, System.StringComparison.Ordinal);
        }

        int IEqualityComparer<ItemLocation>.GetHashCode(ItemLocation obj)
        {
            return obj.RepId.GetHashCode() * obj.Server.GetHashCode();
        }
    }
}
