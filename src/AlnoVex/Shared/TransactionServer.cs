/*
 * Carries length-prefixed protobuf Segment messages over loopback TCP and multiplexes them into
 * numbered transactions. TransactionServer accepts clients on a port chosen by the OS and checks a
 * fixed-size handshake. It then hands each client to a TransactionSession, whose read loop frames
 * the bytes with TransactionUtility and routes each Segment by Id to a Transaction's message
 * buffer. The first message of an unknown Id is also posted as a NewTransactionRequest to the
 * supplied target block. Replies go back through Transaction.SendAsync in the same framing. When
 * the connection closes, by cancellation or end of stream, the buffers of open transactions are
 * completed so their readers stop waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using PlasticFs.AlnoVex.Logging;
using Rpc;
using Virtualization.Config;

namespace PlasticFs.AlnoVex.Shared
{
    public class ConnectionUnavaialbleException : Exception
    {
        public ConnectionUnavaialbleException() : base()
        {
        }
    }

    public static class ITransactionExtensions
    {
        /// <summary>
        /// Takes the transaction's next message and unpacks it as T. An Rpc.Error becomes an
        /// exception carrying its details, and any other type reaches Unpack&lt;T&gt;, which throws
        /// because the type URL does not match.
        /// </summary>
        public static async Task<T> ReadAsync<T>(this IRPCTransaction tx, CancellationToken token) where T : Google.Protobuf.IMessage, new()
        {
            var result = await tx.ReadAsync(token);
            if (result.TryUnpack(out T response))
            {
                return response;
            }
            if (result.TryUnpack(out Rpc.Error e))
            {
                throw new Exception("Unexpected Error Message Received: " + e.Details);
            }

            return result.Unpack<T>();
        }
    }

    class TransactionUtility
    {
        const int ReadChunkSize = 81920;

        /// <summary>
        /// Fills dest completely with repeated reads, since one read may return fewer bytes than
        /// asked. Returns false if the stream ends (a read of 0) or is disposed before dest is
        /// full, so a partial message is never reported as complete.
        /// </summary>
        public static async Task<bool> ReadBytesAsync(Stream stream, byte[] dest, CancellationToken token)
        {
            int bytesRead = 0;
            while (bytesRead != dest.Length)
            {
                try
                {
                    var count = await stream.ReadAsync(dest, bytesRead, dest.Length - bytesRead, token).ConfigureAwait(false);
                    if (count == 0)
                    {
                        return false;
                    }
                    bytesRead += count;
                }
                catch (ObjectDisposedException)
                {
                    // The client has been disposed at the session level
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads one frame: a 4-byte unsigned length followed by that many payload bytes, the
        /// layout written by TransactionSession.SendAsync. Returns null when the stream ends inside
        /// the frame or the length exceeds the largest allowed array, and the read loop treats null
        /// as the end of the connection.
        /// </summary>
        public static async Task<byte[]> ReadRawMessageAsync(Stream stream, CancellationToken token)
        {
            byte[] sizeBytes = new byte[4];
            if (!await ReadBytesAsync(stream, sizeBytes, token).ConfigureAwait(false))
            {
                return null;
            }

            var size = BitConverter.ToUInt32(sizeBytes, 0);
            if (size > (uint)Array.MaxLength)
            {
                return null;
            }

            // Buffer the payload as it arrives so memory use follows the bytes actually received
            var remaining = (int)size;
            using (var msgStream = new MemoryStream())
            {
                // Example: a 200000-byte payload is read as 81920, 81920 and then 36160 bytes,
                // with a smaller buffer allocated only for the last piece. A length of 0 gives a
                // zero-length chunk, skips the loop and returns an empty array.
                byte[] chunk = new byte[Math.Min(remaining, ReadChunkSize)];
                while (remaining > 0)
                {
                    var chunkLength = Math.Min(remaining, chunk.Length);
                    if (chunkLength != chunk.Length)
                    {
                        chunk = new byte[chunkLength];
                    }

                    if (!await ReadBytesAsync(stream, chunk, token).ConfigureAwait(false))
                    {
                        return null;
                    }

                    msgStream.Write(chunk, 0, chunkLength);
                    remaining -= chunkLength;
                }

                return msgStream.ToArray();
            }
        }
    }
    /// <summary>
    /// Pairs the first message of a transaction opened by the peer with the transaction used to
    /// read its remaining messages and to reply. FirstMessage is already unwrapped from any
    /// CommandWrapper.
    /// </summary>
    public class NewTransactionRequest
    {
        public Any FirstMessage { get; set; }
        public IRPCTransaction Tx { get; set; }
    }


    /// <summary>
    /// Owns one TcpListener on the loopback address and the task that accepts clients on it.
    /// Completion finishes once the listener has stopped and every connection task has ended.
    /// </summary>
    class TransactionServer : IDisposable
    {
        IPEndPoint m_EndPoint;
        string m_HandshakeName;
        public int Port { get; private set; }

        CancellationTokenSource m_Cts;
        ILogger m_Logger;
        Task m_ListenerTask;

        public Task Completion => m_ListenerTask;

        public TransactionServer(ILogger logger, string handshakeName, ITargetBlock<NewTransactionRequest> handler)
        {
            m_Cts = new CancellationTokenSource();
            m_Logger = logger;
            m_HandshakeName = handshakeName;
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint after
            // Start and exposed as Port.
            var listener = new TcpListener(new IPEndPoint(IPAddress.Loopback, 0));

            // Cancelling m_Cts stops the listener, which ends the pending AcceptTcpClientAsync in
            // ListenerThread with an exception and so ends the accept loop.
            m_Cts.Token.Register(() =>
            {
                listener.Stop();
            });

            listener.Start();
            m_EndPoint = (IPEndPoint)listener.LocalEndpoint;
            Port = m_EndPoint.Port;

            m_Logger.Log("Listening on port " + Port);

            m_ListenerTask = ListenerThread(listener, handler, m_Cts.Token);
        }

        /// <summary>
        /// During the handshake, cancellation disposes the client to break the pending read. After
        /// success, the connection belongs to a TransactionSession until its read loop ends. The
        /// finally block disposes the client unless the cancellation callback already did, so both
        /// a failed handshake and a finished session close the socket.
        /// </summary>
        async Task HandleConnection(TcpClient client, ITargetBlock<NewTransactionRequest> handler, CancellationToken token)
        {
            bool isDisposed = false;

            m_Logger.Log("Client connected from " + client.Client.RemoteEndPoint);

            try
            {
                // This registration is removed once the handshake finishes, and from then on
                // cancellation is handled by the session's own registration.
                using(token.Register(() =>
                {
                    client.Dispose();
                    isDisposed = true;
                }))
                {
                    if (!await HandleHandshakeAsync(client.GetStream(), token))
                    {
                        m_Logger.Log(LoggingEventType.Error, "Client failed Handshake", null);
                        return;
                    }
                }
                m_Logger.Log("Handshake successful.");
                var session = new TransactionSession(client, token, handler);
                await session.Completion;
            }
            finally
            {
                if (!isDisposed)
                {
                    client.Dispose();
                }
            }
        }

        async Task<bool> HandleHandshakeAsync(NetworkStream stream, CancellationToken token)
        {
            // The handshake is a fixed 20-byte block compared byte for byte with the block built
            // from m_HandshakeName and version 1. The reply is "OK" or "ERR VERSION" padded to 20
            // bytes, and on a mismatch the caller drops the client.
            byte[] buffer = new byte[20];
            var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, token);
            if (bytesRead != buffer.Length)
            {
                return false;
            }

            byte[] expectedHandshake = HandshakeCodes.CreateHandshakeWithVersion(m_HandshakeName, 1);
            var result = expectedHandshake.SequenceEqual(buffer);

            var response = HandshakeCodes.StringToPaddedArray(result ? "OK" : "ERR VERSION", 20);
            await stream.WriteAsync(response, 0, response.Length, token);

            return result;
        }

        /// <summary>
        /// Accepts clients until cancelled and starts a HandleConnection task for each one without
        /// awaiting it, so many connections run at the same time.
        /// </summary>
        async Task ListenerThread(TcpListener listener, ITargetBlock<NewTransactionRequest> handler, CancellationToken token)
        {
            ExceptionDispatchInfo capturedException = null;
            var connectionTasks = new List<Task>();
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    connectionTasks.Add(HandleConnection(client, handler, token));
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                // ObjectDisposedException is treated as a normal stop. Any other exception is held
                // until the open connections finish, then rethrown with its original stack trace.
                capturedException = ExceptionDispatchInfo.Capture(e);
            }
            // Awaiting WhenAny over the WhenAll task waits for every connection to end without
            // rethrowing their exceptions, so a failed connection does not fault the listener
            // task.
            await Task.WhenAny(Task.WhenAll(connectionTasks));

            if(capturedException != null)
            {
                capturedException.Throw();
            }
        }

        public void Dispose()
        {
            m_Cts.Cancel();
            // Task.WaitAny blocks until the listener task ends but does not throw if that task
            // faulted.
            Task.WaitAny(m_ListenerTask);
        }
    }

    class TransactionSession : IDisposable
    {
        /// <summary>
        /// One transaction within a session, identified by Id. The read loop queues messages for it
        /// in PendingMessages, and its sends go out through the session's socket.
        /// CreatedFromRemoteRequest marks transactions opened by the peer, as opposed to those made
        /// by CreateTransaction.
        /// </summary>
        class Transaction : IRPCTransaction, ILogger
        {
            public BufferBlock<Google.Protobuf.WellKnownTypes.Any> PendingMessages { get; private set; }
            public Task HandlingTask { get; set; }
            TransactionSession m_Session { get; set; }
            public uint Id { get; private set; }
            public bool LoggingEnabled { get; private set; }
            public bool HasCompleted { get; private set; }
            public bool CreatedFromRemoteRequest { get; private set; }

            public Transaction(TransactionSession session, uint txId, bool createdFromRemoteRequest, bool loggingEnabled)
            {
                Id = txId;
                m_Session = session;
                PendingMessages = new BufferBlock<Google.Protobuf.WellKnownTypes.Any>();
                LoggingEnabled = loggingEnabled;
                HasCompleted = false;
                CreatedFromRemoteRequest = createdFromRemoteRequest;
            }

            public Task<Google.Protobuf.WellKnownTypes.Any> ReadAsync(CancellationToken token)
            {
                return PendingMessages.ReceiveAsync(token);
            }

            public Task<bool> OutputAvailableAsync(CancellationToken token)
            {
                return PendingMessages.OutputAvailableAsync(token);
            }

            public Task SendAsync(Google.Protobuf.IMessage message, bool continues, CancellationToken token)
            {
                if (HasCompleted)
                {
                    throw new Exception("Cannot send message because a final message has already been sent " + Id);
                }
                // HasCompleted is set before the write starts, so a second final send throws even
                // while the first is still being written.
                this.HasCompleted = !continues;
                return m_Session.SendAsync(this, message, continues, token);
            }

            /// <summary>
            /// Logging is enabled when the peer wrapped its first message in a CommandWrapper. Each
            /// entry then goes to the peer as a continuing Command_TransactionLog, and the call
            /// blocks until that write finishes.
            /// </summary>
            public void Log(LogEntry entry)
            {
                if (LoggingEnabled)
                {
                    var logTx = new Command_TransactionLog();
                    logTx.Message = entry.ToString();
                    SendAsync(logTx, true, CancellationToken.None).Wait();
                }
            }


        }

        NetworkStream m_Stream;
        TcpClient m_TcpClient;
        /// <summary>
        /// DisposeTcpClient takes the writer lock, and transaction creation takes the reader lock,
        /// so no transaction is added to m_RouterTable while it is being emptied on disconnect.
        /// </summary>
        ReaderWriterLock m_SessionLock = new ReaderWriterLock();
        Task m_ReadTask;
        CancellationTokenSource m_InternalCancellationSource;
        ITargetBlock<NewTransactionRequest> m_IncomingTransactionTarget;

        /// <summary>
        /// Source of Ids for locally created transactions; Interlocked.Increment yields 1, 2, 3 and
        /// so on, cast to uint.
        /// </summary>
        int m_RollingTxId;
        /// <summary>
        /// Maps a transaction Id to its open Transaction; Ids from the peer and from
        /// CreateTransaction share this one table.
        /// </summary>
        ConcurrentDictionary<uint, Transaction> m_RouterTable = new ConcurrentDictionary<uint, Transaction>();
        /// <summary>
        /// Incremented for every message read and every message sent.
        /// </summary>
        int m_ActivityCounter = 0;

        public int ActivityCounter { get => m_ActivityCounter; }
        public int ActiveTransactions => m_RouterTable.Count;
        public Task Completion => m_ReadTask;

        public TransactionSession(TcpClient client, CancellationToken token, ITargetBlock<NewTransactionRequest> newTransactionBlock)
        {
            m_IncomingTransactionTarget = newTransactionBlock;
            m_InternalCancellationSource = new CancellationTokenSource();
            // The linked token trips on either the caller's token or Dispose, and both lead to
            // DisposeTcpClient through the registration below.
            CancellationToken linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(token, m_InternalCancellationSource.Token).Token;

            m_TcpClient = client;
            
            linkedCancellationToken.Register(DisposeTcpClient);

            m_Stream = client.GetStream();
            // The continuation also closes the client when the read loop ends by itself, for
            // example when the peer closes the stream.
            m_ReadTask = ReadTask(m_Stream, linkedCancellationToken).ContinueWith((x) => DisposeTcpClient());
        }

        void DisposeTcpClient()
        {
            // Can run more than once, from cancellation and from the end of the read loop.
            // Interlocked.Exchange lets only the first call dispose the client and complete the
            // open transactions' buffers, which tells their waiting readers that no more output
            // will come.
            m_SessionLock.AcquireWriterLock(Timeout.Infinite);

            var client = Interlocked.Exchange(ref m_TcpClient, null);

            if (client != null)
            {
                client.Dispose();

                foreach (var key in m_RouterTable)
                {
                    key.Value.PendingMessages.Complete();
                }

                m_RouterTable.Clear();
            }

            m_SessionLock.ReleaseLock();
        }
        public bool IsConnected { get { return m_TcpClient != null; } }

        /// <summary>
        /// Reads frames until cancellation or end of stream. A Segment whose Id is not in
        /// m_RouterTable opens a transaction for the peer and is posted to the incoming target.
        /// Every payload is then queued on its transaction. A Segment with Continues false removes
        /// the transaction from the table and completes its buffer.
        /// </summary>
        async Task ReadTask(NetworkStream stream, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var msgBytes = await TransactionUtility.ReadRawMessageAsync(stream, token).ConfigureAwait(false);

                if(msgBytes == null)
                {
                    break;
                }
                Interlocked.Increment(ref m_ActivityCounter);

                var message = Segment.Parser.ParseFrom(msgBytes);
                var messageAny = message.Payload;

                Transaction tx;

                if (!m_RouterTable.ContainsKey(message.Id))
                {
                    m_SessionLock.AcquireReaderLock(Timeout.Infinite);

                    // There's a chance a transaction was being received after another read
                    // loop had resulted in the client being disconnected
                    if(m_TcpClient != null)
                    {
                        NewTransactionRequest txRequest = new NewTransactionRequest();

                        // When the payload is a CommandWrapper, the wrapped command, not the
                        // wrapper, becomes both FirstMessage and the first item in the
                        // transaction's buffer.
                        bool loggingEnabled = message.Payload.TryUnpack(out CommandWrapper cmdWrapper);
                        if (loggingEnabled)
                        {
                            messageAny = cmdWrapper.Cmd;
                        }

                        var newTx = new Transaction(this, message.Id, true, loggingEnabled);

                        txRequest.Tx = newTx;
                        txRequest.FirstMessage = messageAny;

                        m_RouterTable.TryAdd(newTx.Id, newTx);
                        m_IncomingTransactionTarget.Post(txRequest);
                    }
                    m_SessionLock.ReleaseReaderLock();
                }

                // New transactions also pass through here, so their first message lands in
                // PendingMessages too. If the client was already gone, the Id was never added and
                // the Segment is dropped.
                if (m_RouterTable.TryGetValue(message.Id, out tx))
                {
                    tx.PendingMessages.Post(messageAny);

                    if (!message.Continues)
                    {
                        m_RouterTable.TryRemove(message.Id, out _);
                        tx.PendingMessages.Complete();
                    }
                }
            }
        }

        /// <summary>
        /// Packs the message into a Segment that carries the transaction's Id and the continues
        /// flag, so the peer's read loop can route it.
        /// </summary>
        Task SendAsync(Transaction tx, Google.Protobuf.IMessage message, bool continues, CancellationToken token)
        {
            var pb = new Segment();
            pb.Payload = Google.Protobuf.WellKnownTypes.Any.Pack(message);
            pb.Continues = continues;
            pb.Id = tx.Id;

            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((uint)0);
            pb.WriteTo(stream);
            // The length is patched in after writing. A 4-byte zero placeholder comes first, then
            // the Segment. Example: a 30-byte Segment leaves the position at 34, so 30 is written
            // over the placeholder and all 34 bytes are sent.
            var pos = (uint)stream.Position - 4;
            stream.Position = 0;
            writer.Write(pos);

            var bytes = stream.ToArray();

            Task writeTask;

            // There's a race here between sending a message and closing the channel
            // using DisposeTcpClient() and we need to synchronize on 
            // something.
            lock (this)
            {
                writeTask = m_Stream.WriteAsync(bytes, 0, bytes.Length, token);
            }

            // Transaction no longer receives output
            if(tx.CreatedFromRemoteRequest && tx.HasCompleted)
            {
                m_RouterTable.TryRemove(tx.Id, out _);
            }

            Interlocked.Increment(ref m_ActivityCounter);
            return writeTask;
        }

        /// <summary>
        /// The reader lock keeps DisposeTcpClient from clearing the table during the add. The
        /// transaction is not CreatedFromRemoteRequest, so sending its final message leaves it in
        /// the table to receive replies until the peer sends one with Continues false.
        /// </summary>
        public IRPCTransaction CreateTransaction()
        {
            m_SessionLock.AcquireReaderLock(Timeout.Infinite);
            var newId = (uint) Interlocked.Increment(ref m_RollingTxId);

            Transaction tx = new Transaction(this, newId, false, false);
            m_RouterTable.TryAdd(newId, tx);

            m_SessionLock.ReleaseReaderLock();
            return tx;
        }

        public void Dispose()
        {
            // Cancels through the linked token, which closes the client, then waits for the read
            // loop without rethrowing its failure.
            m_InternalCancellationSource.Cancel();
            Task.WaitAny(m_ReadTask);
        }

    }
}
