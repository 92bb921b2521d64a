using System;
using System.Reflection;
using Microsoft.ML;

namespace PlasticFs.Ml
{
    /// <summary>
    /// Wraps an ML.NET prediction engine that scores a pair of item keys; ML.NET prediction engines
    /// are not thread-safe, so predictions and Dispose take turns on it.
    /// </summary>
    internal class FilePredictionEngine : IDisposable
    {
        /// <summary>
        /// ML.NET binds columns to these property names by reflection, so they must keep their
        /// names.
        /// </summary>
        [Obfuscation(Exclude = true)]
        class Prediction
        {
            public float Score { get; set; }
        }

        [Obfuscation(Exclude = true)]
        internal class Features
        {
            public uint FirstKey { get; set; }
            public uint SecondKey { get; set; }
        }
        private readonly PredictionEngine<Features, Prediction> mEngine;
        private bool mbDisposed;

        internal FilePredictionEngine(MLContext mlContext, ITransformer transformer)
        {
            mEngine = mlContext.Model.CreatePredictionEngine<Features, Prediction>(transformer);
        }

        internal float Predict(Features features)
        {
            lock (mEngine)
            {
                if (mbDisposed)
                    throw new ObjectDisposedException(nameof(FilePredictionEngine));

                return mEngine.Predict(features).Score;
            }
        }

        public void Dispose()
        {
            lock (mEngine)
            {
                mEngine.Dispose();
                mbDisposed = true;
            }
        }
    }
}
