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
                BindedItemsCollection bindings = BindedItemsCollection.BuildEmpty();
                foreach (uint[] pair in new[] { new uint[] { 11, 14 }, new uint[] { 14, 11 }, new uint[] { 12, 13 }, new uint[] { 13, 12 } })
                    bindings.Add(repId, "local", pair[0], repId, "local", pair[1]);
                string bindingsFile = Path.Combine(server.Root, "access.bindings");
                using (FileStream stream = File.Create(bindingsFile))
                {
                    int written;
                    BindedItemsSerialization.SerializeToStream(stream, bindings, 4194304, 0, out written);
                }
                UploadBindings.FromFiles("local", repId, new List<string> { bindingsFile });

                string modelsDir = Path.Combine(server.Root, "models");
                AssertRanksCompanionFirst(modelsDir, repSpec, repId);

                // With the bindings gone, a new instance has only the saved model to load.
                Directory.Delete(Path.Combine(server.Root, "server", "game", "bindings"), true);
                AssertRanksCompanionFirst(modelsDir, repSpec, repId);
            }
        }

        static void AssertRanksCompanionFirst(string modelsDir, RepositorySpec repSpec, RepId repId)
        {
            using (TrainPredictionEngines engines = new TrainPredictionEngines(
                modelsDir, TimeSpan.FromMilliseconds(100), TimeSpan.FromHours(1), TimeSpan.FromDays(1)))
            {
                engines.AddRepository(repSpec, repId);

                FileIndex fileIndex = null;
                FilePredictionEngine engine = null;
                Stopwatch watch = Stopwatch.StartNew();
                while (!engines.TryGetPredictionEngine(repSpec, repId, out fileIndex, out engine)
                    && watch.Elapsed < TimeSpan.FromSeconds(60))
                {
                    Thread.Sleep(50);
                }
                Assert.NotNull(engine);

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
