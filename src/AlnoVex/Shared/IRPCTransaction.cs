using System.Threading;
using System.Threading.Tasks;

using Google.Protobuf.WellKnownTypes;

using PlasticFs.AlnoVex.Logging;

namespace PlasticFs.AlnoVex.Shared
{
    /// <summary>
    /// One transaction of a session: the messages the peer sent on it, and sending on it. Its log
    /// reaches the peer when the peer asked for it.
    /// </summary>
    public interface IRPCTransaction : ILogger
    {
        bool HasCompleted { get; }

        Task<Any> ReadAsync(CancellationToken token);

        Task<bool> OutputAvailableAsync(CancellationToken token);

        Task SendAsync(Google.Protobuf.IMessage message, bool continues, CancellationToken token);
    }

    public interface ITransactionClient
    {
    }

    public enum ConnectionState
    {
        NotConnected,
        Connecting,
        Connected
    }
}
