/*
 * Builds and fits the training pipeline. The two uint columns of each row are mapped to key-typed
 * columns, which then index the two sides of a matrix factorization trained with the one-class
 * square loss on the pairs seen in the bindings.
 */
using System.Reflection;
using Microsoft.ML;

namespace PlasticFs.Ml
{
    internal static class TrainTransformer
    {
        private const string EncodedFirstKey = "EncodedFirstKey";
        private const string EncodedSecondKey = "EncodedSecondKey";

        /// <summary>
        /// The property names are the column names the pipeline reads, so renaming FirstKey,
        /// SecondKey or Label breaks training.
        /// </summary>
        [Obfuscation(Exclude = true)]
        internal class TrainingRow
        {
            public uint FirstKey { get; set; }
            public uint SecondKey { get; set; }

            public float Label { get; set; }
        }

        internal static ITransformer Train(MLContext context, IDataView trainingView)
        {
            var conversionCatalog = context.Transforms.Conversion;
            var recommendationTrainers = context.Recommendation().Trainers;

            // FirstKey feeds the factorization's column index and SecondKey its row index.
            var pipeline =
                conversionCatalog.MapValueToKey(EncodedFirstKey, "FirstKey")
                        .Append(conversionCatalog.MapValueToKey(EncodedSecondKey, "SecondKey"))
                        .Append(recommendationTrainers.MatrixFactorization(
                            new Microsoft.ML.Trainers.MatrixFactorizationTrainer.Options()
                            {
                                Quiet = true,
                                MatrixColumnIndexColumnName = EncodedFirstKey,
                                MatrixRowIndexColumnName = EncodedSecondKey,
                                LabelColumnName = "Label",
                                LossFunction = Microsoft.ML.Trainers.MatrixFactorizationTrainer.LossFunctionType.SquareLossOneClass,
                                Alpha = 0.01,
                                Lambda = 0.025,
                            }));

            return pipeline.Fit(trainingView);
        }
    }
}
