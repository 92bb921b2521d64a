// Stand-in for the client library's shared pool of byte buffers: returned buffers are handed out
// again to the next request of the same size.
using System.Collections.Concurrent;

namespace Codice.Utils.Buffers
{
    public class FlexibleBufferPool
    {
        public static readonly FlexibleBufferPool Shared = new FlexibleBufferPool(4 * 1024 * 1024);

        public int MaxBufferSize { get; }

        public FlexibleBufferPool(int maxBufferSize)
        {
            MaxBufferSize = maxBufferSize;
        }

        public byte[] TakeBuffer(int size)
        {
            ConcurrentBag<byte[]> bag;
            byte[] buffer;
            if (mBuffers.TryGetValue(size, out bag) && bag.TryTake(out buffer))
                return buffer;

            return new byte[size];
        }

        public byte[] TakeBufferUsingConfiguredWaitTime(int size)
        {
            return TakeBuffer(size);
        }

        public void ReturnBuffer(byte[] buffer)
        {
            if (buffer == null || buffer.Length > MaxBufferSize)
                return;

            mBuffers.GetOrAdd(buffer.Length, _ => new ConcurrentBag<byte[]>()).Add(buffer);
        }

        readonly ConcurrentDictionary<int, ConcurrentBag<byte[]>> mBuffers =
            new ConcurrentDictionary<int, ConcurrentBag<byte[]>>();
    }
}
