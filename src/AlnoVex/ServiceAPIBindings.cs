/*
 * Serves requests that arrive over the virtualization RPC channel, answering them from a
 * PlasticFileSystem. The constructor registers one handler per request type with a HandlerRouter.
 * Run receives each new transaction and HandleTransaction dispatches it. A handler either finishes
 * synchronously, after which HandleTransaction sends the completion, or sets OngoingTask.
 * HandleTaskResult turns that task's outcome into a completion or an error reply, and the task is
 * kept in m_ActiveTasks until Dispose waits on it. Request paths use '/' and are normalized and
 * made relative to m_Root before they reach the file system.
 */
using PlasticFs.Writable.WinFsp;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using PlasticFs.AlnoVex.Logging;
using PlasticFs.AlnoVex.Shared;
using Virtualization;
using Virtualization.Config;
using static PlasticFs.Writable.WinFsp.PlasticFileSystem;
using System.Collections.Generic;
using Virtualization.Services;

namespace PlasticFs.AlnoVex
{
    class ServiceAPIBindings : IDisposable
    {
        /// <summary>
        /// virtualizationRoot must have no trailing separator, because PathUtil's prefix test
        /// relies on that.
        /// </summary>
        public ServiceAPIBindings(ILogger logger, PlasticFileSystem plasticFS, string virtualizationRoot)
        {
            m_Log = logger;
            m_CancelToken = new CancellationTokenSource();
            m_ActiveTasks = new ConcurrentBag<Task>();
            m_MsgHandler = new HandlerRouter();
            m_MsgHandler.AddHandler<Service_PingRequest>(Handler_PingRequest);
            m_MsgHandler.AddHandler<ContentIdRequest>(Handler_ContentIdRequest);
            m_MsgHandler.AddHandler<PrefetchHintRequest>(Handler_PrefetchHintRequest);
            m_MsgHandler.AddHandler<Service_Status>(Handler_Status);
            m_PlasticFS = plasticFS;
            m_Root = virtualizationRoot;
        }

        
        void Handler_Status(ServiceTransaction sTx)
        {
            // Writes each status entry through the transaction's Log as "<status> <filename>". No
            // OngoingTask is set, so HandleTransaction sends the completion after this returns.
            Service_Status message = sTx.Tx.ReadAsync<Service_Status>(CancellationToken.None).Result;
            string path;
            PathUtil.AbsolutePathToWinFspPath(PathUtil.NormalizePath(message.Target), m_Root, out path);
            IEnumerable<PlasticFileSystem.FileStatusEntry> resultEntries = m_PlasticFS.GetFileStatus(path, message.Recursive);
            foreach (var fileStatusEntry in resultEntries)
            {
                sTx.Tx.Log(string.Format("{0} {1}", fileStatusEntry.Status, fileStatusEntry.Filename)); 
            }
        }

        /// <summary>
        /// Replies with an empty PrefetchHintResponse once prefetching ends. HandleTaskResult then
        /// sends the completion.
        /// </summary>
        async Task PrefetchHintRequestAsync(ServiceTransaction sTx)
        {
            // Everything up to the first await, including this blocking read, runs on the Run
            // loop's thread inside Dispatch.
            var request = sTx.Tx.ReadAsync<PrefetchHintRequest>(CancellationToken.None).Result;
            m_Log.Log($"Handling PrefetchHintRequest with {request.Requests.Count} requests. Paths Relative To: {request.PathsRelativeTo}");
            // An empty request still gets an empty response before completion.
            if (request.Requests.Count == 0)
            {
                await sTx.Tx.SendAsync(new PrefetchHintResponse(), false, CancellationToken.None).ConfigureAwait(false);
                return;
            }

            string[] pathJobs = new string[request.Requests.Count];

            for (int i = 0; i < pathJobs.Length; ++i)
            {
                pathJobs[i] = request.Requests[i];
            }

            string relativePath;
            // Only PathsRelativeTo is made root relative; the individual request paths are passed
            // unchanged. On Windows, "C:/root/src" with root "C:\root" gives "\src".
            PathUtil.AbsolutePathToWinFspPath(PathUtil.NormalizePath(request.PathsRelativeTo), m_Root, out relativePath);

            await m_PlasticFS.PrefetchPathsAsync(relativePath, pathJobs).ConfigureAwait(false);
            await sTx.Tx.SendAsync(new PrefetchHintResponse(), false, CancellationToken.None).ConfigureAwait(false);
        }

        void Handler_PrefetchHintRequest(ServiceTransaction sTx)
        {
            // Only starts the work. HandleTransaction sees OngoingTask set and passes the task to
            // HandleTaskResult instead of completing the transaction itself.
            sTx.OngoingTask = PrefetchHintRequestAsync(sTx);
        }

        /// <summary>
        /// A relative inPath is first joined onto inPathRelativeTo, and a result outside root maps
        /// to an empty string. For example, with root "C:\root" and base "C:\root\a", "b.txt" gives
        /// "\a\b.txt", while "D:\x" gives "".
        /// </summary>
        static string MakePathRootRelative(string root, string inPathRelativeTo, string inPath)
        {
            string absoluteInPath = inPath;
            if (!System.IO.Path.IsPathRooted(absoluteInPath))
            {
                absoluteInPath = System.IO.Path.Combine(inPathRelativeTo, inPath);
            }

            string winFspPath;
            if (PathUtil.AbsolutePathToWinFspPath(absoluteInPath, root, out winFspPath))
                return winFspPath;

            return string.Empty;
        }

        /// <summary>
        /// Keeps order and length, so result index i belongs to input index i.
        /// </summary>
        static string[] MakePathsRootRelative(string root, string inPathsRelativeTo, string[] inPaths)
        {
            string[] newPaths = new string[inPaths.Length];
            for (int i = 0; i < inPaths.Length; ++i)
            {
                newPaths[i] = MakePathRootRelative(root, inPathsRelativeTo, inPaths[i]);
            }

            return newPaths;
        }

        void Handler_ContentIdRequest(ServiceTransaction sTx)
        {
            // Serves a stream of ContentIdRequest messages on one transaction. The loop runs while
            // OutputAvailableAsync reports another message, and each request gets exactly one
            // ContentIdResponse.
            while (sTx.Tx.OutputAvailableAsync(CancellationToken.None).Result)
            {
                var message = sTx.Tx.ReadAsync<ContentIdRequest>(CancellationToken.None).Result;

                // Checked after the read, so this lookahead becomes SendAsync's second argument.
                // It is false only for the reply to the last request.
                bool moreToCome = sTx.Tx.OutputAvailableAsync(CancellationToken.None).Result;
                var response = new ContentIdResponse();

                // An empty request is answered with an empty Ids list, without calling the file
                // system.
                var requestsEmpty = message.Requests.Count == 0;

                if (!requestsEmpty)
                {
                    string relativePath = PathUtil.NormalizePath(message.PathsRelativeTo);
                    // Each path is normalized, then made root relative. Paths outside the root
                    // become empty strings and are still passed on, in request order.
                    var foundIds = m_PlasticFS.GetContentIDs(message.Requests.Select(x =>
                        MakePathRootRelative(m_Root, relativePath, PathUtil.NormalizePath(x))).ToArray());

                    response.Ids.AddRange(foundIds);
                }

                sTx.Tx.SendAsync(response, moreToCome, CancellationToken.None).Wait();
            }
        }

        /// <summary>
        /// On success it sends Command_TransactionComplete, unless the handler already completed
        /// the transaction. On failure it sends an Rpc.Error carrying the exception message, again
        /// only if the transaction is still open. If sending the error fails with cancellation or
        /// disposal, that is swallowed.
        /// </summary>
        async Task HandleTaskResult(IRPCTransaction tx, Task t)
        {
            Google.Protobuf.IMessage err = null;
            try
            {
                await t.ConfigureAwait(false);
                if (!tx.HasCompleted)
                    await tx.SendAsync(new Command_TransactionComplete(), false, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (tx.HasCompleted)
                    return;

                err = new Rpc.Error
                {
                    Details = "Unhandled exception: " + e.Message,
                    Code = Rpc.Error.Types.ErrorCode.Error
                };
            }

            try
            {
                if (err != null)
                    await tx.SendAsync(err, false, CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Runs on the Run loop's thread, so a synchronous handler holds up the next transaction
        /// until it returns. Any exception from dispatch is logged and, if the transaction is still
        /// open, answered with an Rpc.Error; this includes an unregistered message type.
        /// </summary>
        void HandleTransaction(NewTransactionRequest req, ILogger log)
        {
            try
            {
                var tx = new ServiceTransaction();
                tx.FirstMessage = req.FirstMessage;
                tx.Tx = req.Tx;

                m_MsgHandler.Dispatch(tx);

                if (tx.OngoingTask != null)
                {
                    m_ActiveTasks.Add(HandleTaskResult(req.Tx, tx.OngoingTask));
                }
                else // Fire and forget transaction, no response expected
                {
                    // Wait blocks the loop until the completion has been sent.
                    if (!tx.Tx.HasCompleted)
                        tx.Tx.SendAsync(new Command_TransactionComplete(), false, CancellationToken.None).Wait();
                }
            }
            catch (Exception e)
            {
                if (!req.Tx.HasCompleted)
                {
                    var err = new Rpc.Error
                    {
                        Details = "Unhandled exception: " + e.Message,
                        Code = Rpc.Error.Types.ErrorCode.Error
                    };

                    if (log != null)
                        log.Error(e, e.Message);

                    try
                    {
                        // WaitAny waits for the send to finish without rethrowing a fault from it.
                        Task.WaitAny(req.Tx.SendAsync(err, false, CancellationToken.None));
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }

        }

        void Handler_PingRequest(ServiceTransaction tx)
        {
            // Nothing to do here
        }

        /// <summary>
        /// Handles transactions one at a time until the token is cancelled. Receive then throws
        /// OperationCanceledException, which ends the loop. If the source block completes, Receive
        /// throws InvalidOperationException, which leaves Run.
        /// </summary>
        public void Run(ISourceBlock<NewTransactionRequest> incomingTransactions, ILogger log, CancellationToken token)
        {
            while(!token.IsCancellationRequested)
            {
                try
                {
                    NewTransactionRequest tx = incomingTransactions.Receive(token);
                    HandleTransaction(tx, log);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Cancels m_CancelToken, then blocks until every task started through HandleTaskResult has
        /// finished. m_ActiveTasks is set to null, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if(m_ActiveTasks != null)
            {
                m_CancelToken.Cancel();
                Task.WhenAll(m_ActiveTasks.ToArray()).Wait();
                m_ActiveTasks = null;
            }
        }

        /// <summary>
        /// Every HandleTaskResult task is added here so that Dispose can wait for them.
        /// </summary>
        ConcurrentBag<Task> m_ActiveTasks;
        CancellationTokenSource m_CancelToken;
        ILogger m_Log;
        HandlerRouter m_MsgHandler;
        PlasticFileSystem m_PlasticFS;
        /// <summary>
        /// Virtualization root, compared without case as a prefix of absolute paths.
        /// </summary>
        string m_Root;
    }
} // namespace PlasticFs.AlnoVex
