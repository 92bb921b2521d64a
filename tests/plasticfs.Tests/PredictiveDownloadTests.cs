/*
 * These tests cover both halves of predictive download. While a workspace is mounted,
 * GenerateMlBindings records which files are read close together, and when the mount stops it
 * uploads them as a bindings file to the server's game/bindings folder. TrainPredictionEngines
 * trains per repository from uploaded bindings and saves and loads the models. A mount given those
 * engines pulls a read file's predicted companions into the shared cache. The helpers look up item
 * ids from the server tree, upload hand-built bindings, scan the cache by content and poll until
 * an engine is ready. Waits are polling loops with time limits, because training and downloads run
 * on background workers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.Client.Common;
using Codice.CM.Common;
using PlasticFs.Ml;
using Xunit;

namespace PlasticFs.Tests
{
    /// <summary>
    /// Predictive download on a mounted workspace: reads recorded into bindings uploaded to the
    /// server, and a read that brings the files the model pairs with it into the shared cache.
    /// </summary>
    [Collection("client.conf")]
    public class PredictiveDownloadTests
    {
        /// <summary>
        /// Four files with different contents in one changeset on /main, left unmounted so each
        /// test can mount with its own workers.
        /// </summary>
        static MountedWorkspace GameOnServer()
        {
            MountedWorkspace wk = new MountedWorkspace();
            wk.WriteOnServer("game/1/a.txt", "alpha");
            wk.WriteOnServer("game/1/b.txt", "bravo");
            wk.WriteOnServer("game/1/c.txt", "charlie");
            wk.WriteOnServer("game/1/d.txt", "delta");
            wk.WriteOnServer("game/branches", "/main 1\n");
            return wk;
        }

        /// <summary>
        /// Asks the server API for the root of br:/main and takes the child with this name; Single
        /// throws if there is none or more than one, and the id is cast to uint for the bindings
        /// calls.
        /// </summary>
        static uint ItemId(MountedWorkspace wk, string name)
        {
            return (uint)wk.Api.GetTreeContentFromSpec("br:/main@game@local", "/", true)
                .Tree.Children.Single(n => n.Name == name).RevInfo.ItemId;
        }

        /// <summary>
        /// Matches by content because cache files do not carry the workspace names; each call reads
        /// every cached file in full.
        /// </summary>
        static bool IsInSharedCache(MountedWorkspace wk, string content)
        {
            return Directory.GetFiles(wk.CacheBasePath, "*.*", SearchOption.AllDirectories)
                .Any(f => File.ReadAllText(f) == content);
        }

        /// <summary>
        /// Bindings are collected under Root/bindings, and 2 seconds is the pairing threshold that
        /// the first test sleeps past; Start runs before Mount so the worker is running before the
        /// first read.
        /// </summary>
        static void MountRecordingBindings(MountedWorkspace wk)
        {
            GenerateMlBindings generateBindings = new GenerateMlBindings(
                Path.Combine(wk.Root, "bindings"), TimeSpan.FromSeconds(2), TimeSpan.FromHours(1));
            generateBindings.Start();
            wk.Mount("br:/main@game@local", generateBindings);
        }

        [Fact]
        public void FilesReadWithinTheThresholdMakeABindingUploadedToTheServer()
        {
            using (MountedWorkspace wk = GameOnServer())
            {
                MountRecordingBindings(wk);

                // Reading b within 2 seconds of a makes the pair a to b; reading b again right
                // after does not pair b with itself, since only one binding is expected.
                wk.ReadAll("/a.txt");
                wk.ReadAll("/b.txt");
                wk.ReadAll("/b.txt");
                // c is read past the threshold after b, so it pairs with nothing.
                Thread.Sleep(2500);
                wk.ReadAll("/c.txt");

                // Unmounting stops the worker, whose last pass builds and uploads the bindings.
                wk.Unmount();

                // Exactly one bindings file reaches the server, it holds exactly one binding from
                // a to b, and the local bindings folder is left empty.
                string uploaded = Assert.Single(Directory.GetFiles(wk.ServerPath("game/bindings")));
                using (FileStream stream = File.OpenRead(uploaded))
                {
                    BindedItems binding = Assert.Single(
                        BindedItemsSerialization.DeserializeFromStream(stream).GetBindedItems());
                    Assert.Equal(ItemId(wk, "a.txt"), binding.MainItem.ItemId);
                    Assert.Equal(ItemId(wk, "b.txt"), binding.TiedItem.ItemId);
                }
                Assert.Empty(Directory.GetFiles(
                    Path.Combine(wk.Root, "bindings"), "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void FilesReadTogetherTwiceMakeEachBindingOnce()
        {
            using (MountedWorkspace wk = GameOnServer())
            {
                MountRecordingBindings(wk);

                wk.ReadAll("/a.txt");
                wk.ReadAll("/b.txt");
                wk.ReadAll("/a.txt");
                wk.ReadAll("/b.txt");
                wk.Unmount();

                // a then b, and b then a: the second a then b is the same pair, stored once.
                RepId repId = RepositorySpecResolverProvider.Get().GetRepInfo(
                    RepositorySpec.BuildFromNameAndResolvedServer("game", "local")).Id;
                // The expected file is built with the same serializer, with the pairs in
                // first-seen order, and compared byte for byte, so the upload must match in order
                // and content and not just as a set.
                BindedItemsCollection expected = BindedItemsCollection.BuildEmpty();
                expected.Add(repId, "local", ItemId(wk, "a.txt"), repId, "local", ItemId(wk, "b.txt"));
                expected.Add(repId, "local", ItemId(wk, "b.txt"), repId, "local", ItemId(wk, "a.txt"));
                MemoryStream expectedFile = new MemoryStream();
                int written;
                BindedItemsSerialization.SerializeToStream(expectedFile, expected, 4194304, 0, out written);

                string uploaded = Assert.Single(Directory.GetFiles(wk.ServerPath("game/bindings")));
                Assert.Equal(expectedFile.ToArray(), File.ReadAllBytes(uploaded));
            }
        }

        [Fact]
        public void ReadingAnUncachedFileDownloadsItsPredictedCompanionIntoTheSharedCache()
        {
            using (MountedWorkspace wk = GameOnServer())
            {
                RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer("game", "local");
                RepId repId = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec).Id;
                // b is always read with a; c and d go together, never with a.
                PutBindingsOnServer(wk.Root, repId,
                    ItemId(wk, "a.txt"), ItemId(wk, "b.txt"), ItemId(wk, "c.txt"), ItemId(wk, "d.txt"));

                // Trained from the server's bindings and saved earlier, as the program's timer does.
                string modelsDir = Path.Combine(wk.Root, "models");
                // Disposing these engines once WaitForEngine sees one for game leaves its model
                // saved in modelsDir for the next instance.
                using (TrainPredictionEngines trained = new TrainPredictionEngines(
                    modelsDir, TimeSpan.FromMilliseconds(100), TimeSpan.FromHours(1), TimeSpan.FromDays(1)))
                {
                    trained.AddRepository(repSpec, repId);
                    WaitForEngine(trained, repSpec, repId);
                }

                // With the bindings gone, the mount's own engines have only the saved model to load.
                Directory.Delete(wk.ServerPath("game/bindings"), true);
                // The mount's engines use the same models folder; with the server bindings
                // deleted, the engine that WaitForEngine finds can only come from the saved model.
                TrainPredictionEngines engines = new TrainPredictionEngines(
                    modelsDir, TimeSpan.Zero, TimeSpan.FromMilliseconds(500), TimeSpan.FromDays(1));
                wk.Mount("br:/main@game@local", null, engines, 1);
                WaitForEngine(engines, repSpec, repId);

                // Reading a fetches it, and its companion b should follow in the background, so
                // the cache is polled for "bravo" for up to 30 seconds.
                Assert.Equal("alpha", wk.ReadAll("/a.txt"));

                Stopwatch watch = Stopwatch.StartNew();
                while (!IsInSharedCache(wk, "bravo") && watch.Elapsed < TimeSpan.FromSeconds(30))
                    Thread.Sleep(50);
                Assert.True(IsInSharedCache(wk, "bravo"));
                // One predicted file at most, and c and d never go with a.
                Assert.False(IsInSharedCache(wk, "charlie"));
                Assert.False(IsInSharedCache(wk, "delta"));
            }
        }

        [Fact]
        public void AModelIsTrainedFromBindingsOfMoreRepositoriesThanALocationIndexHolds()
        {
            using (MountedWorkspace wk = GameOnServer())
            {
                RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer("game", "local");
                RepId repId = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec).Id;
                // Two files, each of a with b and of pairs in 150 other repositories of its own.
                for (uint file = 1; file <= 2; file++)
                {
                    BindedItemsCollection bindings = BindedItemsCollection.BuildEmpty();
                    bindings.Add(repId, "local", ItemId(wk, "a.txt"), repId, "local", ItemId(wk, "b.txt"));
                    for (uint i = 0; i < 150; i++)
                    {
                        // Other repository ids are file * 1000 + i, so 1000 to 1149 for the first
                        // file and 2000 to 2149 for the second, giving 300 distinct repositories
                        // besides game across the two uploads.
                        RepId other = new RepId(file * 1000 + i, 0);
                        bindings.Add(other, "local", 1, other, "local", 2);
                    }
                    // Both uploads go through the same local file, which File.Create truncates on
                    // each call.
                    PutBindingsOnServer(wk.Root, repId, bindings);
                }

                using (TrainPredictionEngines engines = new TrainPredictionEngines(
                    Path.Combine(wk.Root, "models"), TimeSpan.FromMilliseconds(100), TimeSpan.FromHours(1),
                    TimeSpan.FromDays(1)))
                {
                    engines.AddRepository(repSpec, repId);
                    // The test passes if an engine for game is ready within WaitForEngine's 60
                    // seconds despite all the other repositories.
                    WaitForEngine(engines, repSpec, repId);
                }
            }
        }

        [Fact]
        public void ABindingsFileLargerThanTheUploadBufferIsNotStoredCutShort()
        {
            using (MountedWorkspace wk = GameOnServer())
            {
                RepId repId = RepositorySpecResolverProvider.Get().GetRepInfo(
                    RepositorySpec.BuildFromNameAndResolvedServer("game", "local")).Id;
                // 450000 bindings, each from i to i + 1 in game, serialized with a larger buffer
                // than PutBindingsOnServer uses, so the file exceeds the upload's buffer.
                BindedItemsCollection bindings = BindedItemsCollection.BuildEmpty();
                for (uint i = 0; i < 450000; i++)
                    bindings.Add(repId, "local", i, repId, "local", i + 1);
                string bindingsFile = Path.Combine(wk.Root, "large.bindings");
                using (FileStream stream = File.Create(bindingsFile))
                {
                    int written;
                    BindedItemsSerialization.SerializeToStream(stream, bindings, 8388608, 0, out written);
                }

                UploadBindings.FromFiles("local", repId, new List<string> { bindingsFile });

                string dir = wk.ServerPath("game/bindings");
                // Each stored file must deserialize to all 450000 bindings, so a file cut off at
                // the buffer size fails.
                foreach (string stored in Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0])
                {
                    using (FileStream stream = File.OpenRead(stored))
                        Assert.Equal(bindings.Count, BindedItemsSerialization.DeserializeFromStream(stream).Count);
                }
            }
        }

        /// <summary>
        /// Uploads bindings of each item with its companion both ways: pairs of (item, companion).
        /// </summary>
        static void PutBindingsOnServer(string root, RepId repId, params uint[] pairs)
        {
            BindedItemsCollection bindings = BindedItemsCollection.BuildEmpty();
            // pairs is read two at a time as item and companion, and an odd count makes pairs[i +
            // 1] run past the end; each pair is added in both directions so that either file
            // predicts the other.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                bindings.Add(repId, "local", pairs[i], repId, "local", pairs[i + 1]);
                bindings.Add(repId, "local", pairs[i + 1], repId, "local", pairs[i]);
            }
            PutBindingsOnServer(root, repId, bindings);
        }

        /// <summary>
        /// Serializes to Root/access.bindings, overwriting any earlier file, then uploads it for
        /// repository game on server local.
        /// </summary>
        static void PutBindingsOnServer(string root, RepId repId, BindedItemsCollection bindings)
        {
            string bindingsFile = Path.Combine(root, "access.bindings");
            using (FileStream stream = File.Create(bindingsFile))
            {
                int written;
                BindedItemsSerialization.SerializeToStream(stream, bindings, 4194304, 0, out written);
            }
            UploadBindings.FromFiles("local", repId, new List<string> { bindingsFile });
        }

        /// <summary>
        /// Polls every 50 ms until the engines have a file index and an engine for the repository,
        /// failing the test once 60 seconds pass.
        /// </summary>
        static void WaitForEngine(TrainPredictionEngines engines, RepositorySpec repSpec, RepId repId)
        {
            FileIndex fileIndex;
            FilePredictionEngine engine;
            Stopwatch watch = Stopwatch.StartNew();
            while (!engines.TryGetPredictionEngine(repSpec, repId, out fileIndex, out engine))
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60));
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void WithAccessBindingsOffTheWorkspaceStillSwitchesToAnotherRepository()
        {
            using (MountedWorkspace wk = GameOnServer())
            {
                wk.WriteOnServer("engine/1/e.txt", "echo");
                wk.WriteOnServer("engine/branches", "/main 1\n");
                // Mounted with neither a bindings generator nor engines.
                wk.Mount("br:/main@game@local");

                // Rewriting the selector through the volume with every "game" replaced by "engine"
                // switches the repository; the switch is confirmed when the root lists engine's
                // e.txt, and a timeout shows the notifications.
                wk.WriteAll("/.plastic/plastic.selector",
                    wk.ReadAll("/.plastic/plastic.selector").Replace("game", "engine"));

                Stopwatch watch = Stopwatch.StartNew();
                while (!wk.List("/").ContainsKey("e.txt"))
                {
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), wk.Notifications.All());
                    Thread.Sleep(50);
                }
            }
        }
    }
}
