/*
 * Ranks every other file index against one target by the prediction engine's score and returns the
 * highest-scoring ones.
 */
using System.Collections.Generic;
using System.Linq;

namespace PlasticFs.Ml
{
    internal static class QueryFiles
    {
        /// <summary>
        /// An empty index gives an empty list. Otherwise scores are sorted highest first and cut to
        /// maxResultCount. With four indexes and target 1, scores of 0.2, NaN and 0.9 for indexes
        /// 0, 2 and 3 give [3, 0] for a limit of 5 and [3] for a limit of 1.
        /// </summary>
        internal static List<uint> GetBest(
            FilePredictionEngine engine,
            uint indexCount,
            uint targetFileIndex,
            int maxResultCount)
        {
            if (indexCount == 0)
                return new List<uint>();

            return GetScores(engine, indexCount, targetFileIndex)
                .OrderByDescending(e => e.Value)
                .Select(e => e.Key)
                .Take(maxResultCount)
                .ToList();
        }

        private static Dictionary<uint, float> GetScores(
            FilePredictionEngine engine,
            uint indexCount,
            uint targetFileIndex)
        {
            Dictionary<uint, float> result = new Dictionary<uint, float>();

            FilePredictionEngine.Features pred = new FilePredictionEngine.Features();
            for (uint fileIndex = 0; fileIndex < indexCount; ++fileIndex)
            {
                if (fileIndex == targetFileIndex)
                    continue;

                pred.FirstKey = targetFileIndex;
                pred.SecondKey = fileIndex;

                float predictScore = engine.Predict(pred);

                if (float.IsNaN(predictScore))
                    continue;

                result.Add(fileIndex, predictScore);
            }

            return result;
        }
    }
}
