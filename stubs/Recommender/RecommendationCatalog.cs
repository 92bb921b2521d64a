// Stand-in for ML.NET's recommender package: the catalog that MLContext.Recommendation() opens.
using Microsoft.ML.Runtime;
using Microsoft.ML.Trainers;

namespace Microsoft.ML
{
    public static class RecommenderCatalog
    {
        public static RecommendationCatalog Recommendation(this MLContext ctx)
        {
            return new RecommendationCatalog(ctx);
        }
    }

    public sealed class RecommendationCatalog
    {
        public RecommendationTrainers Trainers { get; }

        internal RecommendationCatalog(IHostEnvironment env)
        {
            Trainers = new RecommendationTrainers(env);
        }

        public sealed class RecommendationTrainers
        {
            private readonly IHostEnvironment mEnv;

            internal RecommendationTrainers(IHostEnvironment env)
            {
                mEnv = env;
            }

            /// <summary>
            /// Only the Options overload; ML.NET also has one taking column names, rank, learning
            /// rate and iterations.
            /// </summary>
            public MatrixFactorizationTrainer MatrixFactorization(MatrixFactorizationTrainer.Options options)
            {
                return new MatrixFactorizationTrainer(mEnv, options);
            }
        }
    }
}
