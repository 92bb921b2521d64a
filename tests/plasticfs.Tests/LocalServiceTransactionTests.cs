using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using PlasticFs.AlnoVex.Logging;
using PlasticFs.AlnoVex.Shared;
using Virtualization.Services;
using Xunit;

namespace PlasticFs.Tests
{
    public class LocalServiceTransactionTests
    {
        [Fact]
        public void RequestIsHandledWithItsLogStreamedAndAnUnknownOneIsAnError()
        {
            TransactionHandler handler = new TransactionHandler();
            handler.AddHandler<Service_Status>(async (tx, token) =>
            {
                Service_Status status = await tx.ReadAsync<Service_Status>(token);
                tx.Log("status of " + status.Target);
            });

            using (CancellationTokenSource cts = new CancellationTokenSource())
            using (TransactionServer server = new TransactionServer(
                NullLogger.Instance, HandshakeCodes.kVirtualHandshakeName, handler.IncomingTransactions))
            {
                Task execute = handler.BeginExecute(cts.Token);
                Lines lines = new Lines();

                using (VirtualClient client = VirtualTx.CreateConnection(server.Port))
                {
                    Assert.True(client.SendMessageLogOutput(
                        new Service_Status { Target = "/wk/a.txt" }, lines));
                    Assert.False(client.SendMessageLogOutput(new Service_PingRequest(), lines));
                }

                cts.Cancel();
                execute.Wait();

                Assert.Equal(new[]
                {
                    "status of /wk/a.txt",
                    "Error: Unhandled exception: Could not create transaction for message type: " +
                        "Virtualization.Services.Service_PingRequest"
                }, lines.Entries);
            }
        }

        class Lines : ILogger
        {
            internal readonly List<string> Entries = new List<string>();

            public void Log(LogEntry entry)
            {
                Entries.Add(entry.ToString());
            }
        }
    }
}
