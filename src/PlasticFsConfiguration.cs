/*
 * Holds settings that start at the defaults in their initializers and are then filled first from a
 * key=value text file and afterwards from the command line. Load picks the default file path when
 * none is given, applies the file and then the arguments, so any field the argument step sets
 * replaces the file's value. The file parser skips comment and malformed lines, matches keys by
 * exact lowercase name, and converts each value with the parser for that field's type.
 */
using System;
using System.Globalization;
using System.IO;

using Codice;
using Codice.Utils;

namespace PlasticFs
{
    class PlasticFsConfiguration
    {
        internal string StorageBasePath;
        internal string SharedCacheBasePath;
        internal string PredictiveDownloadBasePath;

        /// <summary>
        /// These two have no initializer, so they stay 0 unless the file or arguments set them; the
        /// paths above likewise stay null.
        /// </summary>
        internal int InitialSizeToDownloadInGb;
        internal int CacheMaxSizeInGb;
        internal int CacheFreePercentageIfTooBig = 25;

        internal short DownloadThreadsCount = 2;

        internal TimeSpan CacheAutoSavePeriod = TimeSpan.FromMinutes(3);
        internal TimeSpan CacheOutOfDiskCleanPeriod = TimeSpan.FromMinutes(10);
        internal TimeSpan CacheSizeLimitCleanPeriod = TimeSpan.FromMinutes(10);
        internal TimeSpan CacheRebuildFromDiskPeriod = TimeSpan.FromHours(8);

        internal TimeSpan WorkspaceContentAutoSavePeriod = TimeSpan.FromMinutes(1);
        internal TimeSpan DeletedWorkspaceStoragePeriod = TimeSpan.FromDays(7);

        internal bool GenerateAccessBindings = true;
        internal TimeSpan CorrelatedAccessThreshold = TimeSpan.FromSeconds(3);
        internal TimeSpan AccessBindingsBuildPeriod = TimeSpan.FromHours(1);

        internal bool EnablePredictiveDownload = true;
        internal TimeSpan ModelExpirationTime = TimeSpan.FromHours(24);
        internal TimeSpan EvaluateModelsPeriod = TimeSpan.FromMinutes(30);
        internal int MaxPredictedFiles = 750;

        internal bool EnableDefenderExclusions = true;

        internal static PlasticFsConfiguration Load(string[] commandLineArgs, string configFile = null)
        {
            var result = new PlasticFsConfiguration();

            if (string.IsNullOrEmpty(configFile))
            {
                configFile = ConfigFileLocation.GetConfigFilePath(DEFAULT_CONFIG_FILENAME);
            }

            UpdateConfigFromFile(result, configFile);
            CommandLineArgs.UpdateConfigFromArgs(result, commandLineArgs);

            return result;
        }

        internal static void UpdateConfigFromFile(PlasticFsConfiguration config, string path)
        {
            // A missing file is not an error: the defaults, and whatever the arguments later set,
            // are used.
            if (!File.Exists(path))
            {
                return;
            }

            using (StreamReader reader = new StreamReader(path))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Only lines whose first non-blank character is # count as comments; blank
                    // lines fall through and are dropped by the length check below.
                    if (line.TrimStart().StartsWith('#'))
                    {
                        continue;
                    }

                    // With TrimEntries and RemoveEmptyEntries, the line "  cachemaxsizeingb = 50 "
                    // becomes ["cachemaxsizeingb", "50"], while an empty line gives no parts at
                    // all.
                    string[] configLine = line.Split(
                        SEPARATOR,
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                    // Anything other than exactly one key and one value is ignored: "key=" yields
                    // one part and "a=b=c" yields three.
                    if (configLine.Length != 2)
                    {
                        continue;
                    }

                    SetParsedValue(config, configLine[0], configLine[1]);
                }
            }
        }

        static void SetParsedValue(PlasticFsConfiguration config, string key, string value)
        {
            // Keys are compared exactly, so they must be written in lowercase, and an unknown key
            // is ignored without notice. The Parse calls throw on a value they cannot read, and
            // nothing here catches that, so a bad number or boolean makes Load fail.
            switch (key)
            {
                case "storagebasepath":
                    config.StorageBasePath = value;
                    break;
                case "sharedcachebasepath":
                    config.SharedCacheBasePath = value;
                    break;
                case "predictivedownloadbasepath":
                    config.PredictiveDownloadBasePath = value;
                    break;
                case "initialsizetodownloadingb":
                    config.InitialSizeToDownloadInGb = int.Parse(value);
                    break;
                case "cachemaxsizeingb":
                    config.CacheMaxSizeInGb = int.Parse(value);
                    break;
                case "cachefreepercentageiftoobig":
                    config.CacheFreePercentageIfTooBig = int.Parse(value);
                    break;
                case "downloadthreadscount":
                    // short.Parse throws OverflowException for values above 32767.
                    config.DownloadThreadsCount = short.Parse(value);
                    break;
                case "cacheautosaveperiod":
                    config.CacheAutoSavePeriod = ParseTimeSpan(value);
                    break;
                case "cacheoutofdiskcleanperiod":
                    config.CacheOutOfDiskCleanPeriod = ParseTimeSpan(value);
                    break;
                case "cachesizelimitcleanperiod":
                    config.CacheSizeLimitCleanPeriod = ParseTimeSpan(value);
                    break;
                case "cacherebuildfromdiskperiod":
                    config.CacheRebuildFromDiskPeriod = ParseTimeSpan(value);
                    break;
                case "workspacecontentautosaveperiod":
                    config.WorkspaceContentAutoSavePeriod = ParseTimeSpan(value);
                    break;
                case "deletedworkspacestorageperiod":
                    config.DeletedWorkspaceStoragePeriod = ParseTimeSpan(value);
                    break;
                case "generateaccessbindings":
                    // bool.Parse accepts true or false in any letter case and no other spellings.
                    config.GenerateAccessBindings = bool.Parse(value);
                    break;
                case "correlatedaccessthreshold":
                    config.CorrelatedAccessThreshold = ParseTimeSpan(value);
                    break;
                case "accessbindingsbuildperiod":
                    config.AccessBindingsBuildPeriod = ParseTimeSpan(value);
                    break;
                case "enablepredictivedownload":
                    config.EnablePredictiveDownload = bool.Parse(value);
                    break;
                case "modelexpirationtime":
                    config.ModelExpirationTime = ParseTimeSpan(value);
                    break;
                case "evaluatemodelsperiod":
                    config.EvaluateModelsPeriod = ParseTimeSpan(value);
                    break;
                case "maxpredictedfiles":
                    config.MaxPredictedFiles = int.Parse(value);
                    break;
                case "enabledefenderexclusions":
                    config.EnableDefenderExclusions = bool.Parse(value);
                    break;
            }
        }

        /// <summary>
        /// Invariant culture keeps the format independent of the machine's locale: "00:10:00" is
        /// ten minutes, "1.00:00:00" is one day, and a bare "7" is seven days.
        /// </summary>
        static TimeSpan ParseTimeSpan(string value)
        {
            return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
        }

        const string DEFAULT_CONFIG_FILENAME = "plasticfs.conf";
        const string SEPARATOR = "=";
    }
}
