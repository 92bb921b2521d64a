/*
 * Keeps, for each repository known by server and repository id, a trained prediction engine paired
 * with the file index that maps items to model keys, and rebuilds them on a timer. A timer pass
 * loads the saved model and index from a folder under the models base path when nothing is loaded.
 * It retrains from the repository's downloaded bindings when the saved model is older than the
 * expiration time or could not be loaded. Training writes both files as .tmp and then swaps them
 * in, keeping one .bak copy of each. Callers get the current pair through TryGetPredictionEngine;
 * pairs are read and replaced under mSyncLock, while a whole pass runs under mLoadEnginesLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

using Microsoft.ML;
using Microsoft.ML.Data;

namespace PlasticFs.Ml
{
    internal class TrainPredictionEngines : IDisposable
    {
        /// <summary>
        /// Compares contexts by RepSpec alone.
        /// </summary>
        class RepositoryContextEqualityComparer : IEqualityComparer<RepositoryContext>
        {
            public bool Equals(RepositoryContext x, RepositoryContext y)
            {
                if (x == y)
                    return true;

                return x.RepSpec.Equals(y.RepSpec);
            }

            public int GetHashCode(RepositoryContext obj)
            {
                return obj.RepSpec.GetHashCode();
            }
        }

        /// <summary>
        /// Slot for one repository. FileIndex and Engine change together through SetEngine, which
        /// is reached only through SafeSetEngine under mSyncLock.
        /// </summary>
        class RepositoryContext : IDisposable
        {
            internal RepositoryContext(RepositorySpec repSpec, RepId repId)
            {
                RepSpec = repSpec;
                RepId = repId;
            }

            public bool HasLoadedEngine
            {
                get { return Engine != null; }
            }

            /// <summary>
            /// The previous engine is disposed here. A caller that obtained it through
            /// TryGetPredictionEngine may still hold it: disposing waits for a prediction under
            /// way, and later predictions on it throw ObjectDisposedException.
            /// </summary>
            public void SetEngine(FileIndex fileIndex, FilePredictionEngine engine)
            {
                if (Engine != null)
                    Engine.Dispose();

                FileIndex = fileIndex;
                Engine = engine;
            }

            public void Dispose()
            {
                Engine.Dispose();
            }

            /// <summary>
            /// Null until the first successful load or training.
            /// </summary>
            internal FileIndex FileIndex;
            internal FilePredictionEngine Engine;

            internal readonly RepositorySpec RepSpec;
            internal readonly RepId RepId;
        }

        /// <summary>
        /// The timer passes modelExpirationTime as the callback state, fires first after
        /// firstRunDelayTime and then every evaluateModelsPeriod. Passes run on thread-pool
        /// threads, apart from the constructing thread.
        /// </summary>
        internal TrainPredictionEngines(string modelsBasePath, TimeSpan firstRunDelayTime, TimeSpan evaluateModelsPeriod, TimeSpan modelExpirationTime)
        {
            mModelsBasePath = modelsBasePath;
            mTimer = new System.Threading.Timer(
                LoadEngines,
                modelExpirationTime,
                firstRunDelayTime,
                evaluateModelsPeriod);
        }

        /// <summary>
        /// A repository already registered with the same id and server is not added again.
        /// Registering loads nothing; the engine comes at a later timer pass.
        /// </summary>
        internal void AddRepository(RepositorySpec repSpec, RepId repId)
        {
            SafeAddToCollection(mRepositories, repSpec, repId);
        }

        /// <summary>
        /// Matches on repository id and server only, ignoring the rest of repSpec. Returns false
        /// until a pass has loaded or trained an engine for that repository.
        /// </summary>
        internal bool TryGetPredictionEngine(
            RepositorySpec repSpec,
            RepId repId,
            out FileIndex fileIndex,
            out FilePredictionEngine predictionEngine)
        {
            RepositoryContext repCtx = null;
            lock (mSyncLock)
            {
                foreach (var retCtx in mRepositories)
                {
                    if (retCtx.RepId.Equals(repId) && retCtx.RepSpec.Server == repSpec.Server)
                    {
                        repCtx = retCtx;
                        break;
                    }
                }
            }

            fileIndex = null;
            predictionEngine = null;
            if (repCtx == null)
                return false;

            // Read under the lock the engines are set under, so the index and engine are a pair.
            lock (mSyncLock)
            {
                if (!repCtx.HasLoadedEngine)
                    return false;

                fileIndex = repCtx.FileIndex;
                predictionEngine = repCtx.Engine;
            }
            return true;
        }

        /// <summary>
        /// For each repository: a loaded model that is fresh is skipped. When nothing is loaded,
        /// the saved files are loaded even if stale, so predictions are available while training
        /// runs. Training follows when the repository is still unloaded or the model is stale. With
        /// a 24-hour expiration and a model written 30 hours ago, a first pass loads it, then
        /// trains and replaces it; at 2 hours old it only loads.
        /// </summary>
        private void LoadEngines(object state)
        {
            // Training can outlast the period: a callback that finds a pass still running skips
            // its turn, so two passes never share the bindings folder and the .tmp files.
            if (!Monitor.TryEnter(mLoadEnginesLock))
                return;

            try
            {
                // The expiration time, given as the timer state.
                TimeSpan updateSpan = (TimeSpan)state;
                DateTime nowUtc = DateTime.UtcNow;

                // A copy is iterated so AddRepository can run during a long pass.
                foreach (RepositoryContext repCtx in SafeCopyCollection(mRepositories))
                {
                    // One folder per server and repository id under the models base path holds
                    // both the model and the index.
                    string modelDir = Codice.CM.PlasticCacheServer.CacheRepositoryPath.Get(repCtx.RepSpec.Server, repCtx.RepId, mModelsBasePath);

                    string modelFilePath = Path.Combine(modelDir, MODEL_FILENAME);
                    string indexFilePath = Path.Combine(modelDir, INDEX_FILENAME);

                    bool isUpToDate = IsModelUpToDate(modelFilePath, nowUtc, updateSpan);

                    mLog.DebugFormat(
                        "Model for repository [{0} ({1})]: Is updated? {2} - Has loaded engine? {3}",
                        repCtx.RepSpec.ToString(),
                        repCtx.RepId.ToString(),
                        isUpToDate,
                        repCtx.HasLoadedEngine);

                    if (isUpToDate && repCtx.HasLoadedEngine)
                    {
                        mLog.InfoFormat(
                            "Model for repository [{0} ({1})] is loaded and fresh. No need to load or train model.",
                            repCtx.RepSpec.ToString(),
                            repCtx.RepId.ToString());
                        continue;
                    }

                    FileIndex fileIndex;
                    ITransformer transformer;
                    FilePredictionEngine engine;

                    if (!repCtx.HasLoadedEngine)
                    {
                        if (TryLoadModel(modelFilePath, indexFilePath, mMlContext, out fileIndex, out transformer))
                        {
                            engine = new FilePredictionEngine(mMlContext, transformer);
                            SafeSetEngine(repCtx, fileIndex, engine);
                        }
                    }

                    if (!repCtx.HasLoadedEngine || !isUpToDate)
                    {
                        if (TryTrainModel(repCtx.RepSpec, repCtx.RepId, modelDir, modelFilePath, indexFilePath, mMlContext, out fileIndex, out transformer))
                        {
                            engine = new FilePredictionEngine(mMlContext, transformer);
                            SafeSetEngine(repCtx, fileIndex, engine);
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(mLoadEnginesLock);
            }
        }

        /// <summary>
        /// Both files must exist. The index is read before the model, and a failure in either
        /// leaves both outputs null and returns false, so a half-loaded pair is never returned.
        /// </summary>
        private static bool TryLoadModel(
            string modelFilePath,
            string indexFilePath,
            MLContext mlContext,
            out FileIndex fileIndex,
            out ITransformer transformer)
        {
            fileIndex = null;
            transformer = null;

            if (!File.Exists(modelFilePath))
            {
                mLog.WarnFormat(
                    "LoadModel: cannot load model. File does not exist: [{0}]",
                    modelFilePath);
                return false;
            }

            if (!File.Exists(indexFilePath))
            {
                mLog.WarnFormat(
                    "LoadModel: cannot load index. File does not exist: [{0}]",
                    indexFilePath);
                return false;
            }

            try
            {
                fileIndex = LoadFromFile(indexFilePath);
                mLog.InfoFormat(
                    "LoadModel: Index loaded successfully: [{0}]",
                    indexFilePath);

                DataViewSchema schema;
                transformer = mlContext.Model.Load(modelFilePath, out schema);
                mLog.InfoFormat(
                    "LoadModel: Model loaded successfully: [{0}]",
                    modelFilePath);

                return true;
            }
            catch (Exception e)
            {
                fileIndex = null;
                transformer = null;
                mLog.ErrorFormat("Error loading model from path '{0}': {1}.",
                    modelFilePath, e.Message);
                mLog.DebugFormat("Stacktrace:{0}{1}",
                    Environment.NewLine, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Downloads the repository's bindings into a folder under the system temp path, merges
        /// them, turns them into training rows and a fresh file index, fits the model and saves
        /// both. Returns false with null outputs when no bindings are retrieved or any step throws.
        /// The bindings folder is deleted in every case.
        /// </summary>
        private static bool TryTrainModel(
            RepositorySpec repSpec,
            RepId repId,
            string modelDirPath,
            string modelFilePath,
            string indexFilePath,
            MLContext mlContext,
            out FileIndex fileIndex,
            out ITransformer transformer)
        {
            transformer = null;
            fileIndex = null;

            string modelTmpFilePath = modelFilePath + ".tmp";
            string indexTmpFilePath = indexFilePath + ".tmp";

            string bindingsDirPath = Codice.CM.PlasticCacheServer.CacheRepositoryPath.Get(repSpec.Server, repId, Path.GetTempPath());

            try
            {
                Directory.CreateDirectory(bindingsDirPath);

                if (!DownloadBindings.ToFiles(repSpec, repId, bindingsDirPath))
                {
                    mLog.InfoFormat("Could not retrieve any bindings for the repository: {0}", repSpec);
                    return false;
                }

                BindedItemsCollection bindingsCollection = LoadBindingsFromDirectory(bindingsDirPath);
                mLog.InfoFormat("TrainModel: Loaded bindings from dir [{0}]", bindingsDirPath);

                List<TrainTransformer.TrainingRow> trainingRows;
                ConvertToTrainingRows(
                    bindingsCollection,
                    out trainingRows,
                    out fileIndex);
                mLog.Debug("TrainModel: Converted bindings to training rows + index");

                IDataView trainingView = mlContext.Data.LoadFromEnumerable(trainingRows);
                transformer = TrainTransformer.Train(mlContext, trainingView);
                mLog.InfoFormat("TrainModel: Training completed. About to save model + index on [{0}]", modelDirPath);

                Directory.CreateDirectory(modelDirPath);

                // Saving to .tmp first means a failed save leaves the previous model and index
                // files untouched.
                mlContext.Model.Save(transformer, trainingView.Schema, modelTmpFilePath);
                SaveToFile(indexTmpFilePath, fileIndex);

                // The model and the index are moved in only after both saves have succeeded.
                BackUpAndMove(modelTmpFilePath, modelFilePath);
                BackUpAndMove(indexTmpFilePath, indexFilePath);

                return true;
            }
            catch (Exception e)
            {
                transformer = null;
                fileIndex = null;
                mLog.ErrorFormat("Error training model for path '{0}': {1}.",
                    modelFilePath, e.Message);
                mLog.DebugFormat("Stacktrace:{0}{1}",
                    Environment.NewLine, e.StackTrace);
                return false;
            }
            finally
            {
                if (Directory.Exists(bindingsDirPath))
                {
                    Directory.Delete(bindingsDirPath, true);
                }
            }
        }

        /// <summary>
        /// Reads every *.bindings file in the folder into one collection. A file that fails to read
        /// is logged and skipped, so the rest can still train. An empty folder gives an empty
        /// collection.
        /// </summary>
        private static BindedItemsCollection LoadBindingsFromDirectory(string bindingsDirPath)
        {
            BindedItemsCollection result = BindedItemsCollection.BuildEmpty();
            foreach (FileInfo f in new DirectoryInfo(bindingsDirPath).GetFiles("*.bindings"))
            {
                try
                {
                    using (FileStream fStream = File.OpenRead(f.FullName))
                    {
                        result.Merge(BindedItemsSerialization.DeserializeFromStream(fStream));
                    }
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat("Error reading bindings file '{0}': {1}.",
                        f.FullName, e.Message);
                    mLog.DebugFormat("Stacktrace:{0}{1}",
                        Environment.NewLine, e.StackTrace);
                }
            }

            return result;
        }

        /// <summary>
        /// Each binding becomes one row holding a pair of indices, labelled 1 as an observed pair
        /// of the one-class factorization.
        /// </summary>
        private static void ConvertToTrainingRows(
            BindedItemsCollection bindingsCollection,
            out List<TrainTransformer.TrainingRow> trainingRows,
            out FileIndex fileIndex)
        {
            trainingRows = new List<TrainTransformer.TrainingRow>();

            List<BindedItems> bindedItemsCollection = bindingsCollection.GetBindedItems();

            // The index is built from the same bindings before any row is made. An item it cannot
            // resolve throws, and TryTrainModel's catch turns that into a failed training. A
            // binding whose items got indexes 0 and 5 becomes a row with FirstKey 0, SecondKey 5
            // and Label 1.
            fileIndex = FileIndex.CreateFromBindings(
                bindingsCollection.GetItemLocations(),
                bindedItemsCollection);

            foreach (BindedItems bindedItems in bindedItemsCollection)
            {
                uint itemIndex, linkedItemIndex;
                if (!fileIndex.TryGetItemIndex(bindedItems.MainItem, out itemIndex) ||
                    !fileIndex.TryGetItemIndex(bindedItems.TiedItem, out linkedItemIndex))
                {
                    throw new InvalidOperationException(
                        "Trying to convert a binding to a training row, but the " +
                        "item is not in the file index.");
                }

                TrainTransformer.TrainingRow row = new TrainTransformer.TrainingRow();
                row.FirstKey = itemIndex;
                row.SecondKey = linkedItemIndex;
                row.Label = 1;
                trainingRows.Add(row);
            }
        }

        /// <summary>
        /// Writes the index with FileIndexSerialization. LoadFromFile reads it back the same way;
        /// TryTrainModel and TryLoadModel rely on this pair.
        /// </summary>
        private static void SaveToFile(string path, FileIndex fileIndex)
        {
            using (FileStream stream = File.Create(path))
            {
                FileIndexSerialization.SerializeToStream(stream, fileIndex);
            }
        }

        private static FileIndex LoadFromFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return FileIndexSerialization.DeserializeFromStream(stream);
            }
        }

        /// <summary>
        /// Uses the same match as TryGetPredictionEngine, id and server, and keeps the RepSpec of
        /// the first registration.
        /// </summary>
        private void SafeAddToCollection(List<RepositoryContext> collection, RepositorySpec repSpec, RepId repId)
        {
            lock (mSyncLock)
            {
                foreach (var retCtx in collection)
                {
                    if (retCtx.RepId.Equals(repId) && retCtx.RepSpec.Server == repSpec.Server)
                    {
                        return;
                    }
                }

                collection.Add(new RepositoryContext(repSpec, repId));
            }
        }

        private void SafeSetEngine(RepositoryContext repCtx, FileIndex fileIndex, FilePredictionEngine engine)
        {
            lock (mSyncLock)
            {
                // A pass still running when Dispose ran disposes its engine instead of keeping it.
                if (mbDisposed)
                {
                    engine.Dispose();
                    return;
                }

                repCtx.SetEngine(fileIndex, engine);
            }
        }

        /// <summary>
        /// Gives LoadEngines a snapshot, so the list is never enumerated outside the lock.
        /// </summary>
        private RepositoryContext[] SafeCopyCollection(List<RepositoryContext> collection)
        {
            lock (mSyncLock)
            {
                RepositoryContext[] result = new RepositoryContext[collection.Count];
                collection.CopyTo(result);
                return result;
            }
        }

        /// <summary>
        /// Disposing the timer first stops new passes from starting. A pass already running can
        /// still finish, and SafeSetEngine then disposes whatever that pass produces. Engines
        /// already loaded are disposed under the lock.
        /// </summary>
        public void Dispose()
        {
            mTimer.Dispose();

            lock (mSyncLock)
            {
                mbDisposed = true;

                foreach (var repCtx in mRepositories)
                {
                    if (repCtx.HasLoadedEngine)
                        repCtx.Engine.Dispose();
                }
            }
        }

        /// <summary>
        /// A model is fresh when its file was last written no more than updateSpan ago: with 24
        /// hours, 23 hours old is fresh and 25 hours is not. A missing file, or an error reading
        /// its time, counts as stale, which leads LoadEngines to train.
        /// </summary>
        private static bool IsModelUpToDate(string path, DateTime nowUtc, TimeSpan updateSpan)
        {
            try
            {
                if (File.Exists(path))
                {
                    var lastWrite = File.GetLastWriteTimeUtc(path);
                    return (nowUtc - lastWrite) <= updateSpan;
                }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error retrieving if model is up to date '{0}': {1}.", path, e.Message);
                mLog.DebugFormat("Stacktrace:{0}{1}",
                    Environment.NewLine, e.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Turns model.zip.tmp into model.zip and keeps the previous model.zip as model.zip.bak.
        /// The older backup is deleted first because File.Move does not overwrite an existing
        /// destination.
        /// </summary>
        private static void BackUpAndMove(string tmpPath, string path)
        {
            string backupPath = path + ".bak";

            if (File.Exists(path))
            {
                if (File.Exists(backupPath))
                    File.Delete(backupPath);

                File.Move(path, backupPath);
            }

            File.Move(tmpPath, path);
        }

        /// <summary>
        /// Names of the two files kept in each repository's model folder; the .tmp and .bak names
        /// are built from them.
        /// </summary>
        private const string MODEL_FILENAME = "model.zip";
        private const string INDEX_FILENAME = "index.bin";

        private static readonly ILog mLog = LogManager.GetLogger("PredictiveDownloadTrainPredictionEngine");

        private readonly string mModelsBasePath;

        private readonly System.Threading.Timer mTimer;
        private readonly List<RepositoryContext> mRepositories = new List<RepositoryContext>();
        /// <summary>
        /// One MLContext, shared by loading, training and the engines built from them.
        /// </summary>
        private readonly MLContext mMlContext = new MLContext();

        private readonly object mSyncLock = new object();
        /// <summary>
        /// Held for a whole pass and separate from mSyncLock, so a long training never blocks
        /// TryGetPredictionEngine or AddRepository.
        /// </summary>
        private readonly object mLoadEnginesLock = new object();
        /// <summary>
        /// Set by Dispose under mSyncLock and read there by SafeSetEngine.
        /// </summary>
        private bool mbDisposed;
    }
}
