// Stand-in for the client library's lock requests: the items to lock with the branch and
// workspace asking, in the extended form and in the older plain form.
using System.Linq;

namespace Codice.CM.Common.Lock
{
    public class ExtendedLockRepItem
    {
        public long ItemId { get; }
        public long RevisionId { get; }
        // The revision an item was copied from; -1 for an item that is not a copy.
        public int CopiedFromRevisionId { get; }
        public string CmPath { get; }

        public ExtendedLockRepItem(long itemId, long revisionId, int copiedFromRevisionId, string cmPath)
        {
            ItemId = itemId;
            RevisionId = revisionId;
            CopiedFromRevisionId = copiedFromRevisionId;
            CmPath = cmPath;
        }
    }

    public class ExtendedLockRepSource
    {
        public long BranchId { get; set; }
        public string WorkspaceName { get; set; }
        public ExtendedLockRepItem[] LockItems { get; set; }
    }

    public class LockRepSource
    {
        public long BranchId { get; set; }
        public string WorkspaceName { get; set; }
        public LockRepItem[] LockItems { get; set; }
    }

    public static class ExtendedLockRepItemConverter
    {
        public static bool ContainsCopiedItems(ExtendedLockRepItem[] items)
        {
            return items.Any(i => i.CopiedFromRevisionId != -1);
        }

        public static LockRepSource ConvertExtendedLockRepSourceToLockRepSource(ExtendedLockRepSource source)
        {
            return new LockRepSource()
            {
                BranchId = source.BranchId,
                WorkspaceName = source.WorkspaceName,
                LockItems = source.LockItems.Select(i => new LockRepItem(i.ItemId, i.CmPath)).ToArray(),
            };
        }
    }
}
