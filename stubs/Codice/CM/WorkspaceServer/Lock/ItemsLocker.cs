// Stand-in for the client library's lock helpers. A refused lock names its holder as
// "holder@workspace", the workspace as "name:id" (ItemsLocker.BuildLockHolder).
namespace Codice.CM.WorkspaceServer.Lock
{
    public enum LockOptions
    {
        WaitAndThrow,
    }

    public static class ItemsLocker
    {
        internal static string BuildLockHolder(string holder, string workspace)
        {
            return holder + "@" + workspace;
        }

        // "bob@wk:42" gives "bob@wk".
        public static string RemoveWkIdFromWkName(string lockHolder)
        {
            int at = lockHolder.LastIndexOf('@');
            int colon = lockHolder.LastIndexOf(':');
            return colon > at ? lockHolder.Substring(0, colon) : lockHolder;
        }

        // "bob@wk" gives "bob".
        public static string ExtractSeidInfoFromLockMessage(string lockHolder)
        {
            int at = lockHolder.LastIndexOf('@');
            return at < 0 ? lockHolder : lockHolder.Substring(0, at);
        }
    }
}
