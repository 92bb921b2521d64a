// Stand-in for ML.NET's recommender package: one-class matrix factorization trainer, fitted by
// alternating least squares on the (row key, column key, label) rows it is given.
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.ML.Data;
using Microsoft.ML.Runtime;

namespace Microsoft.ML.Trainers
{
    /// <summary>
    /// ML.NET trains through the native LIBMF library; this stub fits in managed code with its own
    /// alternating least squares, so its factors and scores differ from ML.NET's for the same data.
    /// </summary>
    public sealed class MatrixFactorizationTrainer : IEstimator<MatrixFactorizationPredictionTransformer>
    {
        public enum LossFunctionType
        {
            /// <summary>
            /// ML.NET also has SquareLossRegression (0); this stub only fits the one-class loss and
            /// never reads LossFunction.
            /// </summary>
            SquareLossOneClass = 12
        }

        /// <summary>
        /// ML.NET's Options also take ApproximationRank, NumberOfIterations, C, LearningRate,
        /// NonNegative and NumberOfThreads; here rank, iterations and C are fixed constants and the
        /// rest do not exist.
        /// </summary>
        public sealed class Options
        {
            public string MatrixColumnIndexColumnName;
            public string MatrixRowIndexColumnName;
            public string LabelColumnName = DefaultColumnNames.Label;
            public LossFunctionType LossFunction = LossFunctionType.SquareLossOneClass;
            // Weight of the unobserved entries, which are fitted towards C.
            public double Alpha = 0.0001;
            public double Lambda = 0.1;
            /// <summary>
            /// Read nowhere here; in ML.NET it silences the library's training output.
            /// </summary>
            public bool Quiet;
        }

        internal MatrixFactorizationTrainer(IHostEnvironment env, Options options)
        {
            mHost = env.Register(nameof(MatrixFactorizationTrainer), null, null);
            mOptions = options;
        }

        /// <summary>
        /// ML.NET also offers Fit(trainData, validationData); only the single-set Fit is here.
        /// </summary>
        public MatrixFactorizationPredictionTransformer Fit(IDataView input)
        {
            DataViewSchema.Column rowColumn = GetKeyColumn(input.Schema, mOptions.MatrixRowIndexColumnName);
            DataViewSchema.Column columnColumn = GetKeyColumn(input.Schema, mOptions.MatrixColumnIndexColumnName);
            DataViewSchema.Column labelColumn = input.Schema[mOptions.LabelColumnName];

            int rowCount = (int)rowColumn.Type.GetKeyCount();
            int columnCount = (int)columnColumn.Type.GetKeyCount();

            // Repeated (row, column) pairs add up: count and label sum per observed entry.
            var entries = new Dictionary<long, double[]>();
            using (DataViewRowCursor cursor = input.GetRowCursor(new[] { rowColumn, columnColumn, labelColumn }))
            {
                ValueGetter<uint> getRow = cursor.GetGetter<uint>(rowColumn);
                ValueGetter<uint> getColumn = cursor.GetGetter<uint>(columnColumn);
                ValueGetter<float> getLabel = cursor.GetGetter<float>(labelColumn);
                uint row = 0, column = 0;
                float label = 0;
                while (cursor.MoveNext())
                {
                    getRow(ref row);
                    getColumn(ref column);
                    getLabel(ref label);
                    if (row == 0 || column == 0)
                        continue;

                    long key = (long)(row - 1) * columnCount + (column - 1);
                    double[] entry;
                    if (!entries.TryGetValue(key, out entry))
                        entries.Add(key, entry = new double[2]);
                    entry[0] += 1;
                    entry[1] += label;
                }
            }

            var byRow = new List<Observed>[rowCount];
            var byColumn = new List<Observed>[columnCount];
            for (int i = 0; i < rowCount; i++)
                byRow[i] = new List<Observed>();
            for (int j = 0; j < columnCount; j++)
                byColumn[j] = new List<Observed>();

            foreach (KeyValuePair<long, double[]> entry in entries)
            {
                int i = (int)(entry.Key / columnCount);
                int j = (int)(entry.Key % columnCount);
                byRow[i].Add(new Observed(j, entry.Value[0], entry.Value[1]));
                byColumn[j].Add(new Observed(i, entry.Value[0], entry.Value[1]));
            }

            float[] p = InitFactors(rowCount);
            float[] q = InitFactors(columnCount);
            for (int iter = 0; iter < NumberOfIterations; iter++)
            {
                SolveFactors(p, byRow, q);
                SolveFactors(q, byColumn, p);
            }

            return new MatrixFactorizationPredictionTransformer(
                mHost, rowColumn.Name, columnColumn.Name, rowCount, columnCount, ApproximationRank, p, q);
        }

        /// <summary>
        /// Adds Score without checking that the label and key columns exist or have the right
        /// types, unlike ML.NET, which throws when they don't.
        /// </summary>
        public SchemaShape GetOutputSchema(SchemaShape inputSchema)
        {
            var columns = inputSchema.ToDictionary(c => c.Name);
            columns[DefaultColumnNames.Score] = new SchemaShape.Column(
                DefaultColumnNames.Score, SchemaShape.Column.VectorKind.Scalar, NumberDataViewType.Single, false);
            return new SchemaShape(columns.Values);
        }

        private static DataViewSchema.Column GetKeyColumn(DataViewSchema schema, string name)
        {
            DataViewSchema.Column column = schema[name];
            if (!(column.Type is KeyDataViewType) || column.Type.RawType != typeof(uint))
                throw new ArgumentException("Column '" + name + "' must be a key column of uint.");
            return column;
        }

        private float[] InitFactors(int count)
        {
            float[] result = new float[count * ApproximationRank];
            double scale = 1 / Math.Sqrt(ApproximationRank);
            for (int i = 0; i < result.Length; i++)
                result[i] = (float)(mHost.Rand.NextDouble() * scale);
            return result;
        }

        /// <summary>
        /// Solves each factor of 'target' with 'other' fixed, minimizing
        ///   sum over observed (r - t.o)^2 + Alpha * sum over unobserved (C - t.o)^2 + Lambda |t|^2.
        /// The unobserved sum is the sum over all entries less the observed ones, so it is taken
        /// from the Gram matrix of 'other' without walking the whole matrix.
        /// </summary>
        private void SolveFactors(float[] target, List<Observed>[] observed, float[] other)
        {
            int k = ApproximationRank;
            double alpha = mOptions.Alpha;
            double[] gram = new double[k * k];
            double[] otherSum = new double[k];
            for (int v = 0; v < other.Length / k; v++)
            {
                for (int a = 0; a < k; a++)
                {
                    otherSum[a] += other[v * k + a];
                    for (int b = 0; b < k; b++)
                        gram[a * k + b] += other[v * k + a] * other[v * k + b];
                }
            }

            double[] matrix = new double[k * k];
            double[] vector = new double[k];
            for (int u = 0; u < observed.Length; u++)
            {
                for (int a = 0; a < k; a++)
                {
                    vector[a] = alpha * C * otherSum[a];
                    for (int b = 0; b < k; b++)
                        matrix[a * k + b] = alpha * gram[a * k + b] + (a == b ? mOptions.Lambda : 0);
                }

                foreach (Observed entry in observed[u])
                {
                    int v = entry.Index;
                    for (int a = 0; a < k; a++)
                    {
                        vector[a] += (entry.LabelSum - alpha * C) * other[v * k + a];
                        for (int b = 0; b < k; b++)
                            matrix[a * k + b] += (entry.Count - alpha) * other[v * k + a] * other[v * k + b];
                    }
                }

                Solve(matrix, vector, k);
                for (int a = 0; a < k; a++)
                    target[u * k + a] = (float)vector[a];
            }
        }

        /// <summary>
        /// Gaussian elimination with partial pivoting; the solution is left in 'vector'.
        /// </summary>
        private static void Solve(double[] matrix, double[] vector, int n)
        {
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < n; r++)
                    if (Math.Abs(matrix[r * n + col]) > Math.Abs(matrix[pivot * n + col]))
                        pivot = r;

                for (int c = 0; c < n; c++)
                {
                    double t = matrix[col * n + c];
                    matrix[col * n + c] = matrix[pivot * n + c];
                    matrix[pivot * n + c] = t;
                }
                double tv = vector[col];
                vector[col] = vector[pivot];
                vector[pivot] = tv;

                for (int r = col + 1; r < n; r++)
                {
                    double f = matrix[r * n + col] / matrix[col * n + col];
                    for (int c = col; c < n; c++)
                        matrix[r * n + c] -= f * matrix[col * n + c];
                    vector[r] -= f * vector[col];
                }
            }

            for (int r = n - 1; r >= 0; r--)
            {
                double s = vector[r];
                for (int c = r + 1; c < n; c++)
                    s -= matrix[r * n + c] * vector[c];
                vector[r] = s / matrix[r * n + r];
            }
        }

        struct Observed
        {
            internal readonly int Index;
            internal readonly double Count;
            internal readonly double LabelSum;

            internal Observed(int index, double count, double labelSum)
            {
                Index = index;
                Count = count;
                LabelSum = labelSum;
            }
        }

        // The library's defaults for the options that the callers leave unset.
        private const int ApproximationRank = 8;
        private const int NumberOfIterations = 20;
        private const double C = 0.000001;

        private readonly IHost mHost;
        private readonly Options mOptions;
    }
}
