// Stand-in for the client library's ids of items added in the workspace and not yet checked in:
// negative numbers, counting down from -2 (-1 means no item), unique in the workspace.
using System.Threading;

using Codice.CM.Common;

namespace Codice.Client.Commands.WkTree
{
    public class LocalItemIdSequencer
    {
        public long GeItemId()
        {
            return Interlocked.Decrement(ref mLastId);
        }

        // An id read back from saved changes is never handed out again.
        internal void Reserve(long itemId)
        {
            long current;
            do
            {
                current = Interlocked.Read(ref mLastId);
                if (itemId >= current)
                    return;
            }
            while (Interlocked.CompareExchange(ref mLastId, itemId, current) != current);
        }

        long mLastId = -1;
    }

    public static class LocalRevisionInfoBuilder
    {
        // The revision of an added item: its own local id, no parent or changeset yet, and a type
        // taken later from what is on disk.
        public static RevisionInfo BuildLocalAddRevisionInfo(RepId repId, long branchId, long itemId)
        {
            return new RevisionInfo
            {
                Id = itemId,
                ItemId = itemId,
                ParentId = -1,
                BranchId = branchId,
                Changeset = -1,
                RepId = repId,
                Type = EnumRevisionType.FromWorkspace,
                Owner = new SEID(System.Environment.UserName, false),
                UtcTimeStamp = System.DateTime.UtcNow
            };
        }
    }
}
