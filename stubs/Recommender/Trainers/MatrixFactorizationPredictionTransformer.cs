// Stand-in for ML.NET's recommender package: the transformer that a fitted matrix factorization
// gives. It adds the Score column (the product of the row and column factors) and saves to and
// loads from ML.NET model files.
using System;

using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Runtime;
using Microsoft.ML.Trainers;

[assembly: LoadableClass(typeof(MatrixFactorizationPredictionTransformer), null, typeof(SignatureLoadModel),
    "Matrix Factorization Prediction Transformer", MatrixFactorizationPredictionTransformer.LoaderSignature)]

namespace Microsoft.ML.Trainers
{
    /// <summary>
    /// Keeps the factors in private fields; ML.NET's transformer exposes them through its Model
    /// property, a MatrixFactorizationModelParameters.
    /// </summary>
    public sealed class MatrixFactorizationPredictionTransformer : RowToRowTransformerBase
    {
        internal const string LoaderSignature = "MaFactPredXf";

        internal MatrixFactorizationPredictionTransformer(
            IHostEnvironment env,
            string rowColumnName,
            string columnColumnName,
            int rowCount,
            int columnCount,
            int rank,
            float[] rowFactors,
            float[] columnFactors)
            : base(env.Register(nameof(MatrixFactorizationPredictionTransformer), null, null))
        {
            mRowColumnName = rowColumnName;
            mColumnColumnName = columnColumnName;
            mRowCount = rowCount;
            mColumnCount = columnCount;
            mRank = rank;
            mRowFactors = rowFactors;
            mColumnFactors = columnFactors;
        }

        private static VersionInfo GetVersionInfo()
        {
            return new VersionInfo(
                modelSignature: "MAFACTPX",
                verWrittenCur: 0x00010001,
                verReadableCur: 0x00010001,
                verWeCanReadBack: 0x00010001,
                loaderSignature: LoaderSignature,
                loaderAssemblyName: typeof(MatrixFactorizationPredictionTransformer).Assembly.FullName,
                loaderSignatureAlt: null);
        }

        private protected override void SaveModel(ModelSaveContext ctx)
        {
            ctx.CheckAtModel();
            ctx.SetVersionInfo(GetVersionInfo());

            ctx.SaveNonEmptyString(mRowColumnName);
            ctx.SaveNonEmptyString(mColumnColumnName);
            ctx.Writer.Write(mRowCount);
            ctx.Writer.Write(mColumnCount);
            ctx.Writer.Write(mRank);
            foreach (float f in mRowFactors)
                ctx.Writer.Write(f);
            foreach (float f in mColumnFactors)
                ctx.Writer.Write(f);
        }

        private static MatrixFactorizationPredictionTransformer Create(IHostEnvironment env, ModelLoadContext ctx)
        {
            ctx.CheckAtModel(GetVersionInfo());

            string rowColumnName = ctx.LoadNonEmptyString();
            string columnColumnName = ctx.LoadNonEmptyString();
            int rowCount = ctx.Reader.ReadInt32();
            int columnCount = ctx.Reader.ReadInt32();
            int rank = ctx.Reader.ReadInt32();
            float[] rowFactors = new float[rowCount * rank];
            for (int i = 0; i < rowFactors.Length; i++)
                rowFactors[i] = ctx.Reader.ReadSingle();
            float[] columnFactors = new float[columnCount * rank];
            for (int i = 0; i < columnFactors.Length; i++)
                columnFactors[i] = ctx.Reader.ReadSingle();

            return new MatrixFactorizationPredictionTransformer(
                env, rowColumnName, columnColumnName, rowCount, columnCount, rank, rowFactors, columnFactors);
        }

        private protected override IRowMapper MakeRowMapper(DataViewSchema schema)
        {
            return new Mapper(this, schema);
        }

        /// <summary>
        /// A key outside the trained range (0 is the missing key) scores NaN.
        /// </summary>
        private float Score(uint row, uint column)
        {
            if (row == 0 || row > mRowCount || column == 0 || column > mColumnCount)
                return float.NaN;

            float result = 0;
            for (int a = 0; a < mRank; a++)
                result += mRowFactors[(row - 1) * mRank + a] * mColumnFactors[(column - 1) * mRank + a];
            return result;
        }

        private sealed class Mapper : MapperBase
        {
            private readonly MatrixFactorizationPredictionTransformer mParent;
            private readonly int mRowIndex;
            private readonly int mColumnIndex;

            internal Mapper(MatrixFactorizationPredictionTransformer parent, DataViewSchema inputSchema)
                : base(parent.Host, inputSchema, parent)
            {
                mParent = parent;
                mRowIndex = inputSchema[parent.mRowColumnName].Index;
                mColumnIndex = inputSchema[parent.mColumnColumnName].Index;
            }

            protected override DataViewSchema.DetachedColumn[] GetOutputColumnsCore()
            {
                return new[] { new DataViewSchema.DetachedColumn(DefaultColumnNames.Score, NumberDataViewType.Single) };
            }

            protected override Delegate MakeGetter(DataViewRow input, int iinfo, Func<int, bool> activeOutput, out Action disposer)
            {
                disposer = null;
                ValueGetter<uint> getRow = input.GetGetter<uint>(input.Schema[mRowIndex]);
                ValueGetter<uint> getColumn = input.GetGetter<uint>(input.Schema[mColumnIndex]);
                uint row = 0, column = 0;
                ValueGetter<float> getter = (ref float dst) =>
                {
                    getRow(ref row);
                    getColumn(ref column);
                    dst = mParent.Score(row, column);
                };
                return getter;
            }

            private protected override Func<int, bool> GetDependenciesCore(Func<int, bool> activeOutput)
            {
                return col => activeOutput(0) && (col == mRowIndex || col == mColumnIndex);
            }

            private protected override void SaveModel(ModelSaveContext ctx)
            {
                mParent.SaveModel(ctx);
            }
        }

        private readonly string mRowColumnName;
        private readonly string mColumnColumnName;
        private readonly int mRowCount;
        private readonly int mColumnCount;
        private readonly int mRank;
        private readonly float[] mRowFactors;
        private readonly float[] mColumnFactors;
    }
}
