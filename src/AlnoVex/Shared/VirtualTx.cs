/*
 * Client-side request and reply helpers for a VirtualClient connection. Each call opens a new
 * transaction with CreateTransactionAsync, sends one or more requests, and reads replies from that
 * same transaction. Single-reply calls unpack the first message as the expected type. Streaming
 * calls keep reading until the transaction reports no more output. In the typed reads an Error
 * reply becomes an exception, while SendMessageLogOutputAsync turns it into a false result.
 */
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PlasticFs.AlnoVex.Shared;
using PlasticFs.AlnoVex.Logging;
using Virtualization;
using Virtualization.Diagnostics;
using Virtualization.Services;
using Virtualization.Config;
using Rpc;
using System.Linq;

namespace PlasticFs.AlnoVex.Shared
{
    public static class VirtualTx
    {
        /// <summary>
        /// Blocks on ConnectAsync. On failure the client is disposed, and the exception, wrapped in
        /// an AggregateException by Wait, is rethrown.
        /// </summary>
        public static VirtualClient CreateConnection(int port)
        {
            VirtualClient client = new VirtualClient();

            try
            {
                client.ConnectAsync("localhost", port).Wait();
            }
            catch
            {
                client.Dispose();
                throw;
            }

            // Handshake successful
            return client;
        }

        public static async Task<bool> SendMessageLogOutputAsync(this VirtualClient client, Google.Protobuf.IMessage msg, ILogger logger, CancellationToken token)
        {
            var tx = await client.CreateTransactionAsync(token).ConfigureAwait(false);

            // A message that is not already a CommandWrapper gets wrapped in one. This is the form
            // that a TransactionSession on the other end unwraps and answers with
            // Command_TransactionLog messages.
            if (!(msg is CommandWrapper))
            {
                var cmdWrapper = new CommandWrapper();
                cmdWrapper.Cmd = Any.Pack(msg);
                msg = cmdWrapper;
            }

            await tx.SendAsync(msg, false, token).ConfigureAwait(false);

            // Returns true only on Command_TransactionComplete. Log messages go to logger when it
            // is not null, and reading continues. An Error is logged and returns false, as does
            // any other type or the transaction ending without a completion.
            while (await tx.OutputAvailableAsync(token).ConfigureAwait(false))
            {
                var response = await tx.ReadAsync(token).ConfigureAwait(false);

                if (response.Is(Command_TransactionComplete.Descriptor))
                {
                    return true;
                }

                if (response.Is(Command_TransactionLog.Descriptor))
                {
                    var logResponse = response.Unpack<Command_TransactionLog>();
                    if (logger != null)
                    {
                        logger.Log(logResponse.Message);
                    }
                }
                else if (response.Is(Rpc.Error.Descriptor))
                {
                    var errResponse = response.Unpack<Rpc.Error>();
                    if (logger != null)
                    {
                        logger.Log(LoggingEventType.Error, errResponse.Details, null);
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        public static bool SendMessageLogOutput(this VirtualClient client, Google.Protobuf.IMessage msg, ILogger logger)
        {
            // Blocks the caller on the async version; through Result, exceptions arrive wrapped in
            // an AggregateException.
            return client.SendMessageLogOutputAsync(msg, logger, CancellationToken.None).Result;
        }


        /// <summary>
        /// Sends msg as the only message and returns the first reply unpacked as T, without reading
        /// any later replies. An Error reply, or a reply of another type, throws through
        /// ReadAsync&lt;T&gt;.
        /// </summary>
        public static async Task<T> SingleRequest<T>(this VirtualClient client, Google.Protobuf.IMessage msg, CancellationToken token) where T : Google.Protobuf.IMessage, new()
        {
            var tx = await client.CreateTransactionAsync(token).ConfigureAwait(false);
            await tx.SendAsync(msg, false, token).ConfigureAwait(false);
            return await tx.ReadAsync<T>(token).ConfigureAwait(false);
        }

        public static Task<T> SingleRequest<T>(this VirtualClient client, Google.Protobuf.IMessage msg) where T : Google.Protobuf.IMessage, new()
        {
            return client.SingleRequest<T>(msg, CancellationToken.None);
        }

        public static async Task<Virtualization.Services.ProviderEntry[]> GetRootsAsync(this VirtualClient client, CancellationToken token)
        {
            var result = await client.SingleRequest<Providers_ListResponse>(new Providers_ListRequest(), token).ConfigureAwait(false);
            return result.Providers.ToArray();
        }

        public static Task<Virtualization.Services.ProviderEntry[]> GetRootsAsync(this VirtualClient client)
        {
            return client.GetRootsAsync(CancellationToken.None);
        }

        public static Task<Service_InfoResponse> GetServerInfoAsync(this VirtualClient client)
        {
            return client.SingleRequest<Service_InfoResponse>(new Service_InfoRequest());
        }

        public static Task RestartServiceAsync(this VirtualClient client)
        {
            // Expects a bare Command_TransactionComplete as the reply, so any other reply type
            // throws.
            return client.SingleRequest<Command_TransactionComplete>(new Service_Restart());
        }

        public static ProviderMessage CreateProviderMessage(string root, Google.Protobuf.IMessage message)
        {
            // Only packs message into Any and pairs it with root; nothing is sent.
            return new ProviderMessage()
            {
                Root = root,
                Message = Any.Pack(message)
            };
        }

        public static Task<Command_HeadRevisionResponse> GetHeadChangelist(this VirtualClient client, string path)
        {
            Command_HeadRevisionRequest request = new Command_HeadRevisionRequest();
            request.Directory = path;
            return client.SingleRequest<Command_HeadRevisionResponse>(request);
        }

        public static Task<StatusSummaryResponse> GetSummaryAsync(this VirtualClient client, string root)
        {
            var request = new StatusSummaryRequest();
            request.Root = root;
            return client.SingleRequest<StatusSummaryResponse>(request);
        }

        public static Task<FileStatusEntry[]> GetFileStatusAsync(this VirtualClient client, string pathsRelativeTo, params string[] paths)
        {
            return client.GetFileStatusAsync(CancellationToken.None, pathsRelativeTo, paths);
        }

        /// <summary>
        /// Sends one request covering all paths, then collects the Files of every
        /// FileStatusResponse until no output remains; a reply of another type throws.
        /// </summary>
        public static async Task<FileStatusEntry[]> GetFileStatusAsync(this VirtualClient client, CancellationToken token, string pathsRelativeTo, params string[] paths)
        {
            var results = new List<FileStatusEntry>();
            var tx = await client.CreateTransactionAsync(token).ConfigureAwait(false);
            var request = new FileStatusRequest();
            request.PathsRelativeTo = pathsRelativeTo;
            request.Paths.AddRange(paths);

            await tx.SendAsync(request, false, token).ConfigureAwait(false);

            while (await tx.OutputAvailableAsync(token).ConfigureAwait(false))
            {
                var response = await tx.ReadAsync<FileStatusResponse>(token).ConfigureAwait(false);
                results.AddRange(response.Files);
            }

            return results.ToArray();
        }

        public static async Task<DataStoreStatusEntry[][]> EnumerateDataStoreAsync(this VirtualClient client, CancellationToken token, string virtualRoot, params string[] relativePaths)
        {
            var tx = await client.CreateTransactionAsync(token).ConfigureAwait(false);

            var result = new List<DataStoreStatusEntry[]>();
            var request = new DataStoreEnumerateRequest();
            request.Root = virtualRoot;
            request.Paths.AddRange(relativePaths);

            await tx.SendAsync(request, false, token).ConfigureAwait(false);

            while (await tx.OutputAvailableAsync(token).ConfigureAwait(false))
            {
                var response = await tx.ReadAsync<DataStoreEnumerateResponse>(token).ConfigureAwait(false);
                // Each result in each response becomes one inner array, kept in arrival order.
                foreach (var item in response.Results)
                {
                    result.Add(item.Items.ToArray());
                }
            }

            return result.ToArray();
        }

        public static async Task<string[]> GetContentIDsAsync(this VirtualClient client, string[] filenames, string pathsRelativeTo = null, int requestsPerSegment = 2)
        {
            List<string> results = new List<string>(filenames.Length);

            var tx = await client.CreateTransactionAsync(CancellationToken.None).ConfigureAwait(false);

            // The filenames are split into requests of at most requestsPerSegment paths on one
            // transaction. Example: 5 names with 2 per segment give (5 + 1) / 2 = 3 segments
            // covering [0,2), [2,4) and [4,5).
            var totalSegmentCount = (filenames.Length + requestsPerSegment - 1) / requestsPerSegment;

            var segment = 0;
            while (segment < totalSegmentCount)
            {
                var position = segment * requestsPerSegment;
                var numRequets = Math.Min(filenames.Length - position, requestsPerSegment);

                var request = new ContentIdRequest();
                // A null pathsRelativeTo is sent as an empty string, since protobuf string fields
                // reject null.
                request.PathsRelativeTo = pathsRelativeTo == null ? string.Empty : pathsRelativeTo;
                request.Requests.AddRange(new ArraySegment<string>(filenames, position, numRequets));

                // Every segment but the last is sent as continuing, so the final message of the
                // request is the last segment.
                var continues = segment == totalSegmentCount - 1 ? false : true;

                await tx.SendAsync(request, continues, CancellationToken.None).ConfigureAwait(false);
                segment++;
            }

            while (await tx.OutputAvailableAsync(CancellationToken.None).ConfigureAwait(false))
            {
                var response = await tx.ReadAsync<ContentIdResponse>(CancellationToken.None).ConfigureAwait(false);
                // Ids from all responses are concatenated in arrival order.
                results.AddRange(response.Ids);
            }

            return results.ToArray();
        }

        public static async Task PrefetchHintRequestAsync(this VirtualClient client, string pathsRelativeTo, string[] requests)
        {
            var tx = await client.CreateTransactionAsync(CancellationToken.None).ConfigureAwait(false);
            var request = new PrefetchHintRequest();
            request.PathsRelativeTo = pathsRelativeTo;
            request.Requests.AddRange(requests);
            await tx.SendAsync(request, false, CancellationToken.None).ConfigureAwait(false);
            // The single PrefetchHintResponse is awaited only as an acknowledgement; its contents
            // are discarded.
            await tx.ReadAsync<PrefetchHintResponse>(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
