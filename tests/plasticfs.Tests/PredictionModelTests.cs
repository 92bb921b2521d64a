using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Codice.Client.Common;
using Codice.CM.Common;
using PlasticFs.Ml;
using Xunit;

namespace PlasticFs.Tests
{
    [Collection("client.conf")]
    public class PredictionModelTests
    {
        [Fact]
        public void ModelTrainedFromServerBindingsRanksTheFileUsedWithTheReadOneFirstAlsoLoadedBack()
        {
            using (ServerFolder server = new ServerFolder("alice"))
            {
                server.Write("game/1/readme.txt", "hello");
                server.Write("game/branches", "/main 1\n");
                RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer("game", "local");
                RepId repId = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec).Id;

                // Item 14 is always read with item 11; items 12 and 13 go together, never with 11.
                PutBindingsOnServer(server.Root, repId, 11, 14, 12, 13);

                string modelsDir = Path.Combine(server.Root, "models");
                AssertRanksCompanionFirst(modelsDir, repSpec, repId);

                // With the bindings gone, a new instance has only the saved model to load.
                Directory.Delete(Path.Combine(server.Root, "server", "game", "bindings"), true);
                AssertRanksCompanionFirst(modelsDir, repSpec, repId);
            }
        }

        /// <summary>
        /// Uploads bindings of each item with its companion both ways: pairs of (item, companion).
        /// </summary>
        internal static void PutBindingsOnServer(string root, RepId repId, params uint[] pairs)
        {
            BindedItemsCollection bindings = BindedItemsCollection.BuildEmpty();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                bindings.Add(repId, "local", pairs[i], repId, "local", pairs[i + 1]);
                bindings.Add(repId, "local", pairs[i + 1], repId, "local", pairs[i]);
            }
            string bindingsFile = Path.Combine(root, "access.bindings");
            using (FileStream stream = File.Create(bindingsFile))
            {
                int written;
                BindedItemsSerialization.SerializeToStream(stream, bindings, 4194304, 0, out written);
            }
            UploadBindings.FromFiles("local", repId, new List<string> { bindingsFile });
        }

        /// <summary>
        /// Trains (or loads) the repository's model into modelsDir as the program's timer does.
        /// </summary>
        internal static TrainPredictionEngines TrainEngines(string modelsDir, RepositorySpec repSpec, RepId repId)
        {
            TrainPredictionEngines engines = new TrainPredictionEngines(
                modelsDir, TimeSpan.FromMilliseconds(100), TimeSpan.FromHours(1), TimeSpan.FromDays(1));
            engines.AddRepository(repSpec, repId);
            FileIndex fileIndex;
            FilePredictionEngine engine;
            WaitForEngine(engines, repSpec, repId, out fileIndex, out engine);
            return engines;
        }

        internal static void WaitForEngine(TrainPredictionEngines engines, RepositorySpec repSpec,
            RepId repId, out FileIndex fileIndex, out FilePredictionEngine engine)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!engines.TryGetPredictionEngine(repSpec, repId, out fileIndex, out engine)
                && watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                Thread.Sleep(50);
            }
            Assert.NotNull(engine);
        }

        static void AssertRanksCompanionFirst(string modelsDir, RepositorySpec repSpec, RepId repId)
        {
            using (TrainPredictionEngines engines = TrainEngines(modelsDir, repSpec, repId))
            {
                FileIndex fileIndex;
                FilePredictionEngine engine;
                engines.TryGetPredictionEngine(repSpec, repId, out fileIndex, out engine);

                byte location;
                Assert.True(fileIndex.TryGetItemLocationIndex(new ItemLocation(repId, "local"), out location));
                uint read, companion, other;
                fileIndex.TryGetItemIndex(new Item(location, 11), out read);
                fileIndex.TryGetItemIndex(new Item(location, 14), out companion);
                fileIndex.TryGetItemIndex(new Item(location, 12), out other);

                Assert.Equal(companion, QueryFiles.GetBest(engine, fileIndex.Count(), read, 1)[0]);
                Assert.True(
                    engine.Predict(new FilePredictionEngine.Features { FirstKey = read, SecondKey = companion }) >
                    engine.Predict(new FilePredictionEngine.Features { FirstKey = read, SecondKey = other }));
            }
        }
    }
}
