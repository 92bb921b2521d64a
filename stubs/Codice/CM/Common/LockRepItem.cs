// Stand-in for the client library's lock item (an item and its path in the repository) and its
// check for a server that lacks a call.
using System;

namespace Codice.CM.Common
{
    public class LockRepItem
    {
        public long ItemId { get; }
        public string CmPath { get; }

        public LockRepItem(long itemId, string cmPath)
        {
            ItemId = itemId;
            CmPath = cmPath;
        }
    }

    public static class NotSupportedMethod
    {
        public static bool IsNotSupportedMethodError(Exception ex)
        {
            return ex is NotSupportedException;
        }
    }
}
