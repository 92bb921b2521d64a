/*
 * Gives an in-process ILock built on Monitor over a private object. Timeouts follow
 * Monitor.TryEnter, where -1 waits forever.
 */
using System.Threading;

namespace Codice.CM.Server
{
    public class StandardMemoryLock : ILock
    {
        void ILock.Acquire()
        {
            // With -1 the call blocks until entered, so the result can be ignored.
            TryAcquire(-1);
        }

        bool ILock.TryAcquire(int millisecondsTimeout)
        {
            return TryAcquire(millisecondsTimeout);
        }

        void ILock.Release()
        {
            // Monitor.Exit must run on the thread that acquired the lock.
            Monitor.Exit(mSyncLock);
        }

        bool TryAcquire(int millisecondsTimeout)
        {
            return Monitor.TryEnter(mSyncLock, millisecondsTimeout);
        }

        readonly object mSyncLock = new object();
    }
}
