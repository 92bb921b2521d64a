using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.ML;
using PlasticFs.Ml;
using Xunit;

namespace PlasticFs.Tests
{
    public class PredictionModelTests
    {
        [Fact]
        public void FileUsedWithTheReadOneRanksFirstAlsoAfterSaveAndLoad()
        {
            // File 3 is always used with file 0; files 1 and 2 go together, never with 0.
            var rows = new List<TrainTransformer.TrainingRow>();
            for (int i = 0; i < 5; i++)
            {
                rows.Add(Row(0, 3));
                rows.Add(Row(3, 0));
                rows.Add(Row(1, 2));
                rows.Add(Row(2, 1));
            }

            MLContext mlContext = new MLContext();
            IDataView trainingView = mlContext.Data.LoadFromEnumerable(rows);
            ITransformer trained = TrainTransformer.Train(mlContext, trainingView);

            string modelPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            try
            {
                mlContext.Model.Save(trained, trainingView.Schema, modelPath);
                DataViewSchema schema;
                ITransformer loaded = mlContext.Model.Load(modelPath, out schema);

                foreach (ITransformer transformer in new[] { trained, loaded })
                {
                    using (FilePredictionEngine engine = new FilePredictionEngine(mlContext, transformer))
                    {
                        // File 4 was never seen in training: it scores NaN and is left out.
                        List<uint> best = QueryFiles.GetBest(engine, 5, 0, 10);
                        Assert.Equal(3, best.Count);
                        Assert.Equal(3u, best[0]);
                    }
                }
            }
            finally
            {
                File.Delete(modelPath);
            }
        }

        static TrainTransformer.TrainingRow Row(uint first, uint second)
        {
            return new TrainTransformer.TrainingRow { FirstKey = first, SecondKey = second, Label = 1 };
        }
    }
}
