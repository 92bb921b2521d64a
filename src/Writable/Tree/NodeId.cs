using System.Threading;

namespace PlasticFs.Writable.Tree
{
    /// <summary>
    /// Hands out node ids, unique in the process. Local content is stored by node id, so the
    /// counter never goes back below an id already handed out or read from a saved tree.
    /// </summary>
    internal static class NodeId
    {
        internal static void Init(uint maxNodeId)
        {
            int current;

            do
            {
                current = mLastId;

                if ((uint)current >= maxNodeId)
                    return;
            }
            while (Interlocked.CompareExchange(ref mLastId, (int)maxNodeId, current) != current);
        }

        internal static uint Next()
        {
            return (uint)Interlocked.Increment(ref mLastId);
        }

        // Held as int for Interlocked; read back as uint. The root always has id 0.
        static int mLastId;
    }
}
