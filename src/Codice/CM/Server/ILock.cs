/*
 * A lock that the cache cleaning and LRU saving take around their work.
 */
namespace Codice.CM.Server
{
    public interface ILock
    {
        void Acquire();

        bool TryAcquire(int millisecondsTimeout);

        void Release();
    }
}
