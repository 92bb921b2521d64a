/*
 * Keeps one TCP transaction session to a server and hands out RPC transactions on it. Callers and
 * background watchers request changes by putting a command in a queue and releasing a semaphore. A
 * single control loop drains the queue in order, so connect, disconnect, reconnect and idle
 * handling run one at a time. Each command carries a TaskCompletionSource that the loop completes
 * or faults. When a session ends, a reconnect loop retries every ReconnectCooldown ms. When
 * IdleDisconnectTimeout is set, a watcher asks the loop to drop an idle session, and the next
 * CreateTransactionAsync reconnects on demand.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace PlasticFs.AlnoVex.Shared
{
    /// <summary>
    /// Zeroed Defaults mean no reconnect loop and no idle watcher. An empty Host also leaves
    /// on-demand connecting off until a connect succeeds after an idle drop.
    /// </summary>
    public struct TransactionClientSettings
    {
        public string Host;
        public int Port;
        /// <summary>
        /// Milliseconds between reconnect attempts; 0 or less disables reconnecting.
        /// </summary>
        public int ReconnectCooldown;
        /// <summary>
        /// Milliseconds with no activity and no open transactions before the session is dropped; 0
        /// or less disables the watcher.
        /// </summary>
        public int IdleDisconnectTimeout;
        public string HandshakeName;

        public static TransactionClientSettings Defaults
        {
            get
            {
                return new TransactionClientSettings
                {
                    HandshakeName = string.Empty,
                    Host = string.Empty,
                    Port = 0,
                    IdleDisconnectTimeout = 0,
                    ReconnectCooldown = 0
                };
            }
        }
    }

    public class TransactionClient : ITransactionClient, IDisposable
    {
        private Task m_ControlTask;  // Runs the control loop
        private ConcurrentQueue<ClientCommand> m_CommandQueue = new ConcurrentQueue<ClientCommand>();
        private SemaphoreSlim m_Semaphore = new SemaphoreSlim(0);
        /// <summary>
        /// Set only by ExitCommand. The control loop checks it after each drained batch.
        /// </summary>
        private bool m_ShouldExit;
        private TransactionClientSettings m_Settings;
        public TransactionClientSettings Settings => m_Settings;
        /// <summary>
        /// Counts ConnectAsync calls the loop has not finished; any nonzero value makes State
        /// report Connecting. It is raised on the caller's thread and lowered by the loop, hence
        /// Interlocked.
        /// </summary>
        private int m_ConnectionsInFlight;
        private int mPort;
        private TransactionSession m_Session;
        /// <summary>
        /// True lets CreateTransactionAsync open a missing session. It is set when Host is given up
        /// front or after an idle drop, and cleared when a connect starts or on exit.
        /// </summary>
        private bool m_IdleDisconnect;
        /// <summary>
        /// Set by Disconnect and exit, so a late ReconnectSuccessCommand closes its session instead
        /// of adopting it. ConnectAsync clears it.
        /// </summary>
        private bool m_IsManuallyDisconnected;
        private Task m_IdleTimeoutTask;

        /// <summary>
        /// Cancelled by Dispose. Its token is given to every session and to the handshakes started
        /// by ConnectImmediate.
        /// </summary>
        CancellationTokenSource m_SessionCT = new CancellationTokenSource();

        public TransactionClient(TransactionClientSettings settings)
        {
            m_Settings = settings;
            if (!string.IsNullOrEmpty(m_Settings.Host))
            {
                m_IdleDisconnect = true;
            }
            // The loop starts at once and waits on the semaphore. No connection is made until a
            // command asks for one.
            m_ControlTask = ControlThread();
        }

        /// <summary>
        /// Lets the loop fail any command the same way, without knowing its result type.
        /// </summary>
        private abstract class ClientCommand
        {
            public abstract void SetException(Exception e);
        }

        private class ClientCommand<T> : ClientCommand
        {
            public TaskCompletionSource<T> m_ResultSource = new TaskCompletionSource<T>();

            public override void SetException(Exception e)
            {
                m_ResultSource.SetException(e);
            }
        }

        private class ConnectCommand : ClientCommand<bool>
        {
            public int Port;
            public string Host;

            public ConnectCommand(string host, int port)
            {
                Host = host;
                Port = port;
            }
        }

        /// <summary>
        /// Posted by ReconnectThread with a session it opened outside the loop. The loop decides
        /// whether to keep it.
        /// </summary>
        private class ReconnectSuccessCommand : ClientCommand<bool>
        {
            public TransactionSession Session;
        }

        private class ExitCommand : ClientCommand<bool>
        {
        }

        private class DisconnectCommand : ClientCommand<bool>
        {
            // no extra fields
        }

        private class CreateTransactionCommand : ClientCommand<IRPCTransaction>
        {
            // no extra fields
        }

        /// <summary>
        /// Activity counter at the time idleness was seen. The loop checks it again, so activity in
        /// between cancels the drop.
        /// </summary>
        private class IdleDisconnectCommand : ClientCommand<bool>
        {
            public int ActivityCounter;
            public TransactionSession Session;
        }

        /// <summary>
        /// Posted when a session's Completion finishes. Session lets the loop ignore notices about
        /// sessions that were already replaced.
        /// </summary>
        private class SessionDisconnectedCommand : ClientCommand<bool>
        {
            public TransactionSession Session;
        }

        public int Port => mPort;

        public ConnectionState State
        {
            get
            {
                // Connecting is checked first, so a pending ConnectAsync reports Connecting even
                // while an older session is still set.
                if (m_ConnectionsInFlight != 0)
                    return ConnectionState.Connecting;

                else if (m_Session == null)
                    return ConnectionState.NotConnected;

                else
                    return ConnectionState.Connected;
            }
        }

        private void EnqueueCommand(ClientCommand cmd)
        {
            m_CommandQueue.Enqueue(cmd);
            // One permit per command. The loop drains the whole queue on each wakeup, so leftover
            // permits only cause empty passes.
            m_Semaphore.Release();
        }

        public void Disconnect()
        {
            var cmd = new DisconnectCommand();
            EnqueueCommand(cmd);
            // Blocks the caller until the loop has processed the command.
            cmd.m_ResultSource.Task.Wait();
        }

        public Task ConnectAsync(string host, int port)
        {
            // Counted before enqueueing, so State already shows Connecting when this returns.
            Interlocked.Increment(ref m_ConnectionsInFlight);
            var cmd = new ConnectCommand(host, port);
            EnqueueCommand(cmd);
            return cmd.m_ResultSource.Task;
        }

        /// <summary>
        /// Completes with a transaction on the current session, reconnecting first if on-demand
        /// connecting is allowed. It fails with ConnectionUnavaialbleException when no session
        /// exists.
        /// </summary>
        public Task<IRPCTransaction> CreateTransactionAsync(CancellationToken token)
        {
            var cmd = new CreateTransactionCommand();
            EnqueueCommand(cmd);
            return cmd.m_ResultSource.Task;
        }

        /// <summary>
        /// Disposes any current session, then either starts a reconnect loop or cancels the running
        /// one.
        /// </summary>
        private void DisconnectInternal(bool shouldTryReconnect)
        {
            if (m_Session != null)
            {
                m_Session.Dispose();
                m_Session = null;
            }

            if (shouldTryReconnect)
            {
                StartReconnectThread();
            }
            else
            {
                StopReconnectThread();
            }
        }

        /// <summary>
        /// Polls every 100 ms. A change of ActivityCounter or any open transaction restarts the
        /// stopwatch; the first poll always does, since previousActivityCount starts at -1. After
        /// idleTimeout ms with neither, e.g. about 50 unchanged polls for 5000, it enqueues an
        /// IdleDisconnectCommand and restarts the stopwatch. The request therefore repeats once per
        /// timeout until the session completes.
        /// </summary>
        private async Task WatchSessionThread(TransactionSession session, int idleTimeout)
        {
            var idle_watch = System.Diagnostics.Stopwatch.StartNew();
            var previousActivityCount = -1;
            while (!session.Completion.IsCompleted)
            {
                await Task.Delay(100).ConfigureAwait(false);
                int activityCount = session.ActivityCounter;
                if (activityCount != previousActivityCount || session.ActiveTransactions > 0)
                {
                    idle_watch.Reset();
                    idle_watch.Start();
                }
                else
                {
                    if (idle_watch.ElapsedMilliseconds > idleTimeout)
                    {
                        idle_watch.Reset();
                        IdleDisconnectCommand cmd = new IdleDisconnectCommand
                        {
                            ActivityCounter = activityCount,
                            Session = session
                        };
                        EnqueueCommand(cmd);
                    }
                }
                previousActivityCount = activityCount;
            }
        }

        // Connect with the server at regular intervals, until connected or cancelled
        private async Task ReconnectThread(
            string host,
            int port,
            string handshake,
            int cooldown,
            CancellationToken token)
        {
            // Waits the cooldown before every attempt, including the first, and swallows failures
            // to retry. On success it hands the session to the loop and stops. Cancellation during
            // the delay ends the task as cancelled.
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(cooldown, token).ConfigureAwait(false);

                try
                {
                    TransactionSession session =
                        await ConnectAsyncInternal(token).ConfigureAwait(false);

                    ReconnectSuccessCommand cmd = new ReconnectSuccessCommand();
                    cmd.Session = session;
                    EnqueueCommand(cmd);
                    break;
                }
                catch
                {
                }
            }
        }

        CancellationTokenSource m_ReconnectCancelSrc;
        Task m_ReconnectTask2;

        private void StartReconnectThread()
        {
            // A cooldown of 0 or less starts no reconnect loop.
            m_ReconnectCancelSrc = new CancellationTokenSource();
            if (m_Settings.ReconnectCooldown > 0)
            {
                m_ReconnectTask2 = ReconnectThread(
                    m_Settings.Host,
                    m_Settings.Port,
                    m_Settings.HandshakeName,
                    m_Settings.ReconnectCooldown,
                    m_ReconnectCancelSrc.Token);
            }
        }

        private void StopReconnectThread()
        {
            if (m_ReconnectCancelSrc != null)
            {
                m_ReconnectCancelSrc.Cancel();
                m_ReconnectCancelSrc = null;
            }
        }

        /// <summary>
        /// Clears m_IdleDisconnect before trying, so a failed attempt leaves on-demand connecting
        /// off. A failure starts the reconnect loop and rethrows to the command.
        /// </summary>
        private async Task ConnectImmediate()
        {
            try
            {
                m_IdleDisconnect = false;
                var session = await ConnectAsyncInternal(m_SessionCT.Token).ConfigureAwait(false);
                SetSession(session);
            }
            catch
            {
                DisconnectInternal(shouldTryReconnect: true);
                throw;
            }
        }

        /// <summary>
        /// Called only from the control loop. It drops any old session and stops reconnecting
        /// before adopting the new one, then makes the session's end post a
        /// SessionDisconnectedCommand. The idle watcher starts only when a timeout is set.
        /// </summary>
        private void SetSession(TransactionSession session)
        {
            DisconnectInternal(shouldTryReconnect: false);
            m_Session = session;

            var cmd = new SessionDisconnectedCommand();
            cmd.Session = session;
            // ContinueWith runs however Completion ends, including faulted or cancelled.
            session.Completion.ContinueWith(x => EnqueueCommand(cmd));

            if (m_Settings.IdleDisconnectTimeout > 0)
            {
                m_IdleTimeoutTask = WatchSessionThread(
                    m_Session,
                    m_Settings.IdleDisconnectTimeout);
            }
        }

        /// <summary>
        /// Drains every queued command in order. An exception in a branch faults that command's
        /// task, and the loop moves on to the next command.
        /// </summary>
        private async Task ExecuteCommands()
        {
            while (m_CommandQueue.TryDequeue(out ClientCommand command))
            {
                try
                {
                    if (command is ConnectCommand c1)
                    {
                        m_IsManuallyDisconnected = false;
                        DisconnectInternal(shouldTryReconnect: false);
                        m_Settings.Host = c1.Host;
                        m_Settings.Port = c1.Port;
                        try
                        {
                            await ConnectImmediate().ConfigureAwait(false);
                            c1.m_ResultSource.SetResult(true);
                        }
                        finally
                        {
                            Interlocked.Decrement(ref m_ConnectionsInFlight);
                        }
                    }
                    else if (command is ReconnectSuccessCommand reconnectCommand)
                    {
                        // A reconnected session is adopted only if none exists and the user has
                        // not disconnected; otherwise it is disposed.
                        if (m_Session == null && !m_IsManuallyDisconnected)
                        {
                            SetSession(reconnectCommand.Session);
                        }
                        else
                        {
                            reconnectCommand.Session.Dispose();
                        }
                    }
                    else if (command is CreateTransactionCommand c2)
                    {
                        // Tries one on-demand reconnect and ignores its failure. With no session,
                        // the call below throws and the command fails with
                        // ConnectionUnavaialbleException.
                        if (m_Session == null && m_IdleDisconnect)
                        {
                            try
                            {
                                await ConnectImmediate().ConfigureAwait(false);
                            }
                            catch
                            {

                            }
                        }

                        try
                        {
                            c2.m_ResultSource.SetResult(m_Session.CreateTransaction());
                        }
                        catch
                        {
                            command.SetException(new ConnectionUnavaialbleException());
                        }
                    }
                    else if (command is DisconnectCommand c3)
                    {
                        m_IsManuallyDisconnected = true;
                        DisconnectInternal(shouldTryReconnect: false);
                        c3.m_ResultSource.SetResult(true);
                    }
                    else if (command is IdleDisconnectCommand c4)
                    {
                        // Each check rejects an outdated request: a newer session, activity since
                        // the snapshot, or an open transaction keeps the connection.
                        if (m_Session == c4.Session &&
                            c4.Session.ActivityCounter == c4.ActivityCounter &&
                            c4.Session.ActiveTransactions == 0)
                        {
                            DisconnectInternal(shouldTryReconnect: false);
                            // Lets the next CreateTransactionAsync reconnect.
                            m_IdleDisconnect = true;
                            c4.m_ResultSource.SetResult(true);
                        }
                    }
                    else if (command is SessionDisconnectedCommand c5)
                    {
                        // Only the end of the current session triggers reconnecting.
                        if (c5.Session == m_Session)
                        {
                            DisconnectInternal(shouldTryReconnect: true);
                        }
                    }
                    else if (command is ExitCommand)
                    {
                        // Ends the control loop after this batch and blocks later adoption and
                        // on-demand connects. The last reconnect task is awaited through WhenAny,
                        // which does not rethrow its cancellation.
                        m_ShouldExit = true;
                        DisconnectInternal(shouldTryReconnect: false);
                        m_IsManuallyDisconnected = true;
                        m_IdleDisconnect = false;
                        if (m_ReconnectTask2 != null)
                        {
                            await Task.WhenAny(m_ReconnectTask2).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception e)
                {
                    // SetException throws when the task already has a result; that is swallowed.
                    try { command.SetException(e); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Wakes once per semaphore permit and drains the queue. After an ExitCommand it leaves the
        /// loop and drops any session once more.
        /// </summary>
        private async Task ControlThread()
        {
            while (!m_ShouldExit)
            {
                await m_Semaphore.WaitAsync().ConfigureAwait(false);
                await ExecuteCommands().ConfigureAwait(false);
            }

            DisconnectInternal(shouldTryReconnect: false);
        }

        /// <summary>
        /// Connects to m_Settings.Host and Port and records the port for the Port property. It runs
        /// the handshake before wrapping the client in a session bound to m_SessionCT.
        /// </summary>
        private async Task<TransactionSession> ConnectAsyncInternal(CancellationToken token)
        {
            TcpClient client = new TcpClient();
            await client.ConnectAsync(m_Settings.Host, m_Settings.Port);
            mPort = m_Settings.Port;
            await HandleClientHandshake(
                client.GetStream(),
                m_Settings.HandshakeName,
                token).ConfigureAwait(false);
            return new TransactionSession(client, m_SessionCT.Token, null);
        }

        /// <summary>
        /// Sends the name padded to 16 bytes followed by a 4-byte version, then expects 20 bytes
        /// equal to "OK" padded with zeros. After 2000 ms the stream is closed, which ends a read
        /// that is still waiting.
        /// </summary>
        private async Task HandleClientHandshake(
            Stream stream,
            string handshakeName,
            CancellationToken token)
        {
            var handshake =
                HandshakeCodes.CreateHandshakeWithVersion(handshakeName, HandshakeCodes.kVersion);

            await stream.WriteAsync(handshake, 0, handshake.Length).ConfigureAwait(false);

            var readCancellationSource = new CancellationTokenSource();
            readCancellationSource.CancelAfter(2000);

            string handshakeFailedMessage = string.Empty;
            byte[] response = new byte[20];
            using (var registerToken = readCancellationSource.Token.Register(() => { stream.Close(); }))
            {
                try
                {
                    await stream.ReadAsync(
                        response, 0, response.Length, readCancellationSource.Token).ConfigureAwait(false);
                }
                catch
                {
                    // Only a timeout gets its own message. Other read errors fall through to the
                    // response check, which then fails.
                    if (readCancellationSource.Token.IsCancellationRequested)
                        handshakeFailedMessage = "Timed out waiting for handshake response";
                }
            }

            if (handshakeFailedMessage == string.Empty && !HandshakeCodes.VerifyHandshakeResponse(response))
                handshakeFailedMessage = "Invalid handshake response";

            if (handshakeFailedMessage != string.Empty)
                throw new HandshakeException(handshakeFailedMessage);
        }

        /// <summary>
        /// Asks the loop to exit, cancels all session tokens, and blocks until the loop ends.
        /// WaitAny does not rethrow a fault from the loop, and a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (m_ControlTask != null)
            {
                EnqueueCommand(new ExitCommand());
                m_SessionCT.Cancel();
                Task.WaitAny(m_ControlTask);
                m_ControlTask = null;
            }
        }
        
        /// <summary>
        /// A call after Dispose or a second call does nothing. Awaiting WhenAny does not rethrow a
        /// control loop fault.
        /// </summary>
        public async Task DisposeAsync()
        {
            if (m_ControlTask == null)
                return;
            EnqueueCommand(new ExitCommand());
            m_SessionCT.Cancel();
            await Task.WhenAny(m_ControlTask);
            m_ControlTask = null;
        }
    }
}
