/*
 * Exercises a mounted workspace's local service end to end. A game repository is mounted, the port
 * is read from the JSON in /.virtual, and a VirtualClient sends ping, status, content-id, prefetch
 * and unanswered requests. Status calls log through the Lines logger, so the test sees how the
 * edited file was classed. A third test, with no mount, checks that handlers are keyed by a
 * message's protobuf name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Codice.Client.BaseCommands;
using Google.Protobuf.WellKnownTypes;
using PlasticFs.AlnoVex;
using PlasticFs.AlnoVex.Logging;
using PlasticFs.AlnoVex.Shared;
using Virtualization.Services;
using Xunit;

namespace PlasticFs.Tests
{
    /// <summary>
    /// The local service of a mounted workspace, reached through the port in its .virtual file.
    /// </summary>
    [Collection("client.conf")]
    public class MountedLocalServiceTests
    {
        /// <summary>
        /// Changeset 1 of game holds a.txt and src/main.c, mounted on br:/main@game@local.
        /// </summary>
        static MountedWorkspace MountGame()
        {
            MountedWorkspace wk = new MountedWorkspace();
            wk.WriteOnServer("game/1/a.txt", "first");
            wk.WriteOnServer("game/1/src/main.c", "int x;\n");
            wk.WriteOnServer("game/branches", "/main 1\n");
            wk.Mount("br:/main@game@local");
            return wk;
        }

        static int ReadPort(MountedWorkspace wk)
        {
            string content = wk.ReadAll("/.virtual");
            // The file must be exactly this JSON; the first run of digits in it is the port.
            Assert.Matches("^\\{\"port\":\\d+, \"debugPrintLevel\":2\\}$", content);
            return int.Parse(Regex.Match(content, "\\d+").Value);
        }

        /// <summary>
        /// Fails the test instead of hanging if the service doesn't answer within 30 seconds.
        /// </summary>
        static T Within<T>(Task<T> task)
        {
            Assert.True(task.Wait(TimeSpan.FromSeconds(30)));
            return task.Result;
        }

        [Fact]
        public void ThePortInDotVirtualAnswersPingStatusAndContentIdsUntilUnmounted()
        {
            using (MountedWorkspace wk = MountGame())
            {
                int port = ReadPort(wk);
                // The edit makes a.txt dirty before Status is asked about it.
                wk.WriteAll("/a.txt", "changed");
                Lines lines = new Lines();

                using (VirtualClient client = VirtualTx.CreateConnection(port))
                {
                    Assert.True(Within(client.SendMessageLogOutputAsync(
                        new Service_PingRequest(), lines, default)));
                    Assert.True(Within(client.SendMessageLogOutputAsync(
                        new Service_Status { Target = wk.MountPoint + "/a.txt" }, lines, default)));

                    // Ids come back in request order and are hashes of the server's files, so the
                    // local edit of a.txt leaves its id unchanged.
                    Assert.Equal(new[]
                    {
                        BaseServices.CalcFileHashCode(wk.ServerPath("game/1/src/main.c")),
                        BaseServices.CalcFileHashCode(wk.ServerPath("game/1/a.txt")),
                    }, Within(client.GetContentIDsAsync(
                        new[] { "src/main.c", "a.txt" }, wk.MountPoint, 1)));

                    // The call fails, and its inner exception names Service_InfoRequest.
                    Exception unknown = Assert.ThrowsAny<Exception>(
                        () => Within(client.GetServerInfoAsync()));
                    Assert.Contains("Service_InfoRequest", unknown.InnerException.Message);
                }

                // The only log entry is Status reporting a.txt as a dirty hydrated placeholder, in
                // this platform's separators.
                Assert.Equal(
                    new[] { "DirtyHydratedPlaceholder " + MountedWorkspace.P("/a.txt") },
                    lines.Entries);

                wk.Unmount();
                // Once unmounted, nothing listens on the port and connecting throws.
                Assert.ThrowsAny<Exception>(() => VirtualTx.CreateConnection(port).Dispose());
            }
        }

        [Fact]
        public void APrefetchHintDownloadsTheMatchingFileIntoTheSharedCache()
        {
            using (MountedWorkspace wk = MountGame())
            using (VirtualClient client = VirtualTx.CreateConnection(ReadPort(wk)))
            {
                // The pattern is relative to the mount point and matches src/main.c only.
                Task prefetch = client.PrefetchHintRequestAsync(wk.MountPoint, new[] { "src/*.c" });
                Assert.True(prefetch.Wait(TimeSpan.FromSeconds(30)));

                // Of the two known contents, only main.c's appears anywhere in the cache.
                Assert.Equal(new[] { "int x;\n" }, Directory
                    .GetFiles(wk.CacheBasePath, "*", SearchOption.AllDirectories)
                    .Select(File.ReadAllText).Where(c => c == "int x;\n" || c == "first"));
            }
        }

        [Fact]
        public void HandlersAreFoundByTheProtobufNameOfTheFirstMessage()
        {
            // Empty's protobuf name, google.protobuf.Empty, differs from its class name.
            bool routed = false;
            HandlerRouter router = new HandlerRouter();
            router.AddHandler<Empty>(sTx => routed = true);
            router.Dispatch(new ServiceTransaction { FirstMessage = Any.Pack(new Empty()) });
            Assert.True(routed);

            // Runs the same check through TransactionHandler and a live TransactionServer on its
            // own port.
            TransactionHandler handler = new TransactionHandler();
            handler.AddHandler<Empty>((tx, token) => Task.CompletedTask);
            using (CancellationTokenSource stop = new CancellationTokenSource())
            using (TransactionServer server = new TransactionServer(
                new Lines(), HandshakeCodes.kVirtualHandshakeName, handler.IncomingTransactions))
            {
                handler.BeginExecute(stop.Token);
                using (VirtualClient client = VirtualTx.CreateConnection(server.Port))
                    Assert.True(Within(client.SendMessageLogOutputAsync(new Empty(), null, default)));
                // Cancels the handler's loop before the server and token source are disposed.
                stop.Cancel();
            }
        }

        /// <summary>
        /// Collects each log entry's text so a test can compare what was logged.
        /// </summary>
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
