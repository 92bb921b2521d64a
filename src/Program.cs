/*
 * Turns command-line switches into startup options and configuration overrides, keeps a file of
 * deleted workspaces with their deletion dates, and pairs a workspace with its file system host.
 * ParseCommandLineArgs and UpdateConfigFromArgs each scan the whole argument array and pass over
 * switches they don't know, so both can take the same array. Switches match case-insensitively;
 * one that takes a value consumes the next argument, and a repeated switch keeps its last value.
 * DeletedWorkspaceInfo writes one id and date per line and reads them back, logging and skipping
 * malformed lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.LogWrapper;

using PlasticFs.Writable.WinFsp;

namespace PlasticFs
{
    /// <summary>
    /// When a switch is absent its field keeps the default: -1 for the print level, null for
    /// strings, Guid.Empty for the id.
    /// </summary>
    class CommandLineArgs
    {
        internal int UnityDebugPrintLevel = -1;
        internal string? PlasticFsConf = null;
        internal string? ClientConf = null;
        internal string? PlasticWorkspacesFilePath = null;
        internal bool IsSingleWorkspaceMode = false;
        internal string? Drive = null;
        internal string? Spec = null;
        internal Guid WorkspaceId = Guid.Empty;
        internal bool InstallShortcutOnStartupPrograms = false;

        /// <summary>
        /// Any one of --wkid, --drive, --mount or --tree turns on single-workspace mode, whether or
        /// not the others are given.
        /// </summary>
        internal static CommandLineArgs ParseCommandLineArgs(string[] args)
        {
            CommandLineArgs result = new CommandLineArgs();
            for (int idx = 0; idx < args.Length; ++idx)
            {
                switch (args[idx].ToLower())
                {
                    case "--add-to-startup":
                    {
                        result.InstallShortcutOnStartupPrograms = true;
                        break;
                    }

                    case "--unitydebugprintlevel":
                    {
                        // ++idx steps past the value, so the loop resumes at the following switch;
                        // a missing value makes GetInt throw.
                        result.UnityDebugPrintLevel = GetInt(args, ++idx);
                        break;
                    }

                    case "--plasticfsconf":
                    {
                        result.PlasticFsConf = GetString(args, ++idx);
                        break;
                    }

                    case "--clientconf":
                    {
                        result.ClientConf = GetString(args, ++idx);
                        break;
                    }

                    case "--plasticworkspaces":
                    {
                        result.PlasticWorkspacesFilePath = GetString(args, ++idx);
                        break;
                    }

                    case "--wkid":
                    {
                        result.IsSingleWorkspaceMode = true;
                        result.WorkspaceId = GetGuid(args, ++idx);
                        break;
                    }

                    case "--drive":
                    case "--mount":
                    {
                        result.IsSingleWorkspaceMode = true;
                        result.Drive = GetString(args, ++idx);
                        break;
                    }

                    case "--tree":
                    {
                        result.IsSingleWorkspaceMode = true;
                        result.Spec = GetString(args, ++idx);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Changes only the config fields whose switches are present; the three flag switches can
        /// only turn features off. Period switches take whole numbers, so
        /// --cacheautosaveperiodinmin 15 becomes a 15-minute TimeSpan.
        /// </summary>
        internal static void UpdateConfigFromArgs(PlasticFsConfiguration config, string[] args)
        {
            for (int idx = 0; idx < args.Length; ++idx)
            {
                switch (args[idx].ToLower())
                {
                    case "--skipgenerateaccessbindings":
                    {
                        config.GenerateAccessBindings = false;
                        break;
                    }

                    case "--nopredictivedownload":
                    {
                        config.EnablePredictiveDownload = false;
                        break;
                    }

                    case "--disabledefenderexclusions":
                    {
                        config.EnableDefenderExclusions = false;
                        break;
                    }

                    case "--cachepath":
                    {
                        config.StorageBasePath = GetString(args, ++idx);
                        break;
                    }

                    case "--initialsizetodownloadingb":
                    {
                        config.InitialSizeToDownloadInGb = GetInt(args, ++idx);
                        break;
                    }

                    case "--downloadthreads":
                    {
                        // Parsed as a short, so a value outside -32768 to 32767 throws
                        // OverflowException instead of being truncated.
                        config.DownloadThreadsCount = GetShort(args, ++idx);
                        break;
                    }

                    case "--cachemaxsizeingb":
                    {
                        config.CacheMaxSizeInGb = GetInt(args, ++idx);
                        break;
                    }

                    case "--cachefreepercentageiftoobig":
                    {
                        config.CacheFreePercentageIfTooBig = GetInt(args, ++idx);
                        break;
                    }

                    case "--cacheautosaveperiodinmin":
                    {
                        config.CacheAutoSavePeriod = TimeSpan.FromMinutes(GetInt(args, ++idx));
                        break;
                    }

                    case "--cacheoutofdiskcleanperiodinmin":
                    {
                        config.CacheOutOfDiskCleanPeriod = TimeSpan.FromMinutes(GetInt(args, ++idx));
                        break;
                    }

                    case "--cachesizelimitcleanperiodinmin":
                    {
                        config.CacheSizeLimitCleanPeriod = TimeSpan.FromMinutes(GetInt(args, ++idx));
                        break;
                    }

                    case "--cacherebuildfromdiskperiodinmin":
                    {
                        config.CacheRebuildFromDiskPeriod = TimeSpan.FromMinutes(GetInt(args, ++idx));
                        break;
                    }

                    case "--autosaveperiodinmin":
                    {
                        config.WorkspaceContentAutoSavePeriod = TimeSpan.FromMinutes(GetInt(args, ++idx));
                        break;
                    }

                    case "--deletedworkspacestorageperioddays":
                    {
                        // This period is counted in days, unlike the minute-based periods: 30
                        // becomes TimeSpan.FromDays(30).
                        config.DeletedWorkspaceStoragePeriod = TimeSpan.FromDays(GetInt(args, ++idx));
                        break;
                    }

                    case "--accessthresholdinsec":
                    {
                        config.CorrelatedAccessThreshold = TimeSpan.FromSeconds(GetInt(args, ++idx));
                        break;
                    }

                    case "--accessbindingsbuildperiodinmin":
                    {
                        config.AccessBindingsBuildPeriod = TimeSpan.FromMinutes(GetInt(args, ++idx));
                        break;
                    }

                    case "--modelexpirationtimeinhours":
                    {
                        config.ModelExpirationTime = TimeSpan.FromHours(GetInt(args, ++idx));
                        break;
                    }

                    case "--evaluatemodelsperiodinmins":
                    {
                        config.EvaluateModelsPeriod = TimeSpan.FromMinutes(GetInt(args, ++idx));
                        break;
                    }

                    case "--maxpredictedfiles":
                    {
                        config.MaxPredictedFiles = GetInt(args, ++idx);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the switch is the last argument.
        /// </summary>
        static string? GetString(string[] args, int index)
        {
            if (index < args.Length)
                return args[index];
            return null;
        }

        /// <summary>
        /// A missing value is parsed as null, which throws ArgumentNullException out of the parse
        /// method; a non-numeric value throws FormatException.
        /// </summary>
        static int GetInt(string[] args, int index)
        {
            if (index < args.Length)
                return int.Parse(args[index]);
            return int.Parse((string?)null);
        }

        static short GetShort(string[] args, int index)
        {
            if (index < args.Length)
                return short.Parse(args[index]);
            return short.Parse((string?)null);
        }

        /// <summary>
        /// Guid.Parse accepts the standard Guid text forms; a malformed or missing id throws, as
        /// GetInt does.
        /// </summary>
        static Guid GetGuid(string[] args, int index)
        {
            if (index < args.Length)
                return Guid.Parse(args[index]);
            return Guid.Parse((string?)null);
        }
    }

    public class DeletedWorkspaceInfo
    {
        public Guid Id { get { return mId; } }
        public DateTime Deleted { get { return mDeleted; } }

        public DeletedWorkspaceInfo(Guid id, DateTime deleted)
        {
            mId = id;
            mDeleted = deleted;
        }

        /// <summary>
        /// Reads the file line by line and continues past bad lines. Each good line is an id, a
        /// colon, then a date, which SaveToFile writes as yyyy-MM-dd.
        /// </summary>
        public static List<DeletedWorkspaceInfo> GetFromFile(
            string filePath, ILog log)
        {
            IEnumerable<string> lines = File.ReadLines(filePath);

            List<DeletedWorkspaceInfo> result = new();
            int lineNumber = 0;
            foreach (string line in lines)
            {
                ++lineNumber;

                // The split is capped at two parts, so only the first colon separates and any
                // later colon stays in the date text. A line with no colon, including an empty
                // line, yields one column.
                string[] columns = line.Split(new char[] { SPACER_CHARACTER }, 2);
                if (columns.Length != 2)
                {
                    LogParseError(log, filePath, lineNumber, line,
                        $"should have only one '{SPACER_CHARACTER}' in it");
                    continue;
                }

                if (!Guid.TryParse(columns[0], out Guid id))
                {
                    LogParseError(log, filePath, lineNumber, line,
                        $"has an invalid id ({nameof(Guid)})");
                    continue;
                }

                // Parsed with the current culture's rules; saved files carry no time of day, so
                // values read back are at midnight.
                if (!DateTime.TryParse(columns[1], out DateTime deleted))
                {
                    LogParseError(log, filePath, lineNumber, line,
                        $"has an invalid deletion date ({nameof(DateTime)})");
                    continue;
                }

                result.Add(new DeletedWorkspaceInfo(id, deleted));
            }

            return result;
        }

        /// <summary>
        /// Overwrites the whole file and joins entries with "\n", with no trailing newline. Only
        /// each entry's date is kept, so a time of day is lost on a save and load. An empty list
        /// writes an empty file, which reads back as no entries.
        /// </summary>
        public static void SaveToFile(
            string filePath, List<DeletedWorkspaceInfo> workspaces)
        {
            IEnumerable<string> lines = workspaces.Select(
                w => $"{w.mId}{SPACER_CHARACTER}{w.mDeleted.Date.ToString("yyyy-MM-dd")}");
            string content = string.Join("\n", lines);
            File.WriteAllText(filePath, content);
        }

        Guid mId;
        DateTime mDeleted;

        /// <summary>
        /// A Guid's default text form has hyphens but no colon, so the first colon always ends the
        /// id.
        /// </summary>
        const char SPACER_CHARACTER = ':';

        static void LogParseError(
            ILog log, string file, int lineNumber, string line, string description)
        {
            log.ErrorFormat("Error parsing the deleted workspaces file " +
                "'{0}:{1}' the line '{2}' {3}",
                file, lineNumber, line, description);
        }
    }

    /// <summary>
    /// Keeps a workspace and the file system host serving it together; both references are fixed at
    /// construction.
    /// </summary>
    internal class PlasticFs
    {
        internal readonly WorkspaceInfo WorkspaceInfo;
        internal readonly PlasticFileSystemHost FileSystem;

        internal PlasticFs(
            WorkspaceInfo wkInfo,
            PlasticFileSystemHost fileSystem)
        {
            WorkspaceInfo = wkInfo;
            FileSystem = fileSystem;
        }
    }
}
