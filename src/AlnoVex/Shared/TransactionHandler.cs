/*
 * Dispatches incoming RPC transactions to handlers chosen by message type. Requests posted to
 * IncomingTransactions wait in a queue. BeginExecute takes them one at a time and awaits each
 * handler before taking the next. After a handler returns, the transaction is closed with a
 * completion message unless the handler already sent a final one, and any exception is reported
 * back as an Error message instead. Handlers must be added with AddHandler before requests of
 * their type arrive.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Google.Protobuf.WellKnownTypes;
using Rpc;
using Virtualization.Config;

namespace PlasticFs.AlnoVex.Shared
{
    public class TransactionHandler
    {
        public ITargetBlock<NewTransactionRequest> IncomingTransactions => m_TransactionQueue;

        Dictionary<string, HandlerDelegate> m_Handlers = new Dictionary<string, HandlerDelegate>();
        BufferBlock<NewTransactionRequest> m_TransactionQueue = new BufferBlock<NewTransactionRequest>();
        
        public delegate Task HandlerDelegate(IRPCTransaction tx, CancellationToken token);
        async Task HandleTransaction(NewTransactionRequest txRequest, CancellationToken token)
        {
            try
            {
                // Handlers are registered under the protobuf full name of T, the name the type URL
                // carries.
                var typeName = Any.GetTypeName(txRequest.FirstMessage.TypeUrl);

                if (!m_Handlers.TryGetValue(typeName, out var handlerDelegate))
                {
                    // An unregistered type falls into the catch below, so the sender receives an
                    // Error whose details start with "Unhandled exception: Could not create
                    // transaction".
                    throw new Exception("Could not create transaction for message type: " + typeName);
                }
                await handlerDelegate(txRequest.Tx, token);

                if (txRequest.Tx.HasCompleted == false)
                {
                    await txRequest.Tx.SendAsync(new Command_TransactionComplete(), false, CancellationToken.None);
                }
            }
            catch (Exception e)
            {
                // After a final message the transaction accepts no further sends, so in that case
                // the error is dropped.
                if (txRequest.Tx.HasCompleted) return;

                var error = new Error();
                error.Details = "Unhandled exception: " + e.Message;
                error.Code = Error.Types.ErrorCode.Error;

                // The connection may already be closed or cancelled; those failures are swallowed
                // so that one broken transaction does not end the loop.
                try
                {
                    await txRequest.Tx.SendAsync(error, false, CancellationToken.None);
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
        
        public async Task BeginExecute(CancellationToken token)
        {
            try
            {
                while (token.IsCancellationRequested == false)
                {
                    var txRequest = await m_TransactionQueue.ReceiveAsync(token);
                    // Each handler finishes before the next request is received, and
                    // CancellationToken.None means stopping the loop never interrupts a running
                    // handler.
                    await HandleTransaction(txRequest, CancellationToken.None);
                }
            }
            catch (OperationCanceledException e)
            {
                if (e.CancellationToken == token)
                {
                    return;
                }
            }
        }

        public void AddHandler<T>(HandlerDelegate handler, bool isBackgroundTask = false) where T : Google.Protobuf.IMessage, new()
        {
            // Dictionary.Add throws ArgumentException if a handler for the same message type was
            // already added.
            m_Handlers.Add(new T().Descriptor.FullName, handler);
        }
    }
}
