/*
 * Two tests cover the program's settings. The first checks how PlasticFsConfiguration merges
 * built-in values, a key = value file and command-line flags. The second checks how the
 * deleted-workspaces list is read back and rewritten. ErrorLog is a minimal ILog that keeps only
 * the messages passed to ErrorFormat, so that test can count and match them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.LogWrapper;
using Xunit;

namespace PlasticFs.Tests
{
    public class PlasticFsConfigurationTests
    {
        [Fact]
        public void TheFileOverridesTheDefaultsAndAFlagOverridesTheFile()
        {
            string file = Path.GetTempFileName();
            try
            {
                // The lines cover the parser's cases: a commented line with leading spaces that
                // must be skipped, spaces around = or none at all, an unknown key, a key in mixed
                // case, and a value that itself contains =.
                File.WriteAllLines(file, new[]
                {
                    "  # cachemaxsizeingb = 9",
                    "cachemaxsizeingb = 5",
                    "downloadthreadscount=4",
                    "deletedworkspacestorageperiod = 3",
                    "enabledefenderexclusions = False",
                    "unknownkey = 1",
                    "CacheFreePercentageIfTooBig = 50",
                    "storagebasepath = /a=b",
                });
                // --plasticfsconf names the file to load, while --cachemaxsizeingb and
                // --deletedworkspacestorageperioddays override the file's 5 and 3.
                string[] args =
                {
                    "--plasticfsconf", file, "--cachemaxsizeingb", "7", "--tree", "cs:2@game",
                    "--deletedworkspacestorageperioddays", "0",
                };

                CommandLineArgs cmdArgs = CommandLineArgs.ParseCommandLineArgs(args);
                // Load gets both the raw args and the parsed file path, so flags can be applied
                // over the file's values.
                PlasticFsConfiguration config = PlasticFsConfiguration.Load(args, cmdArgs.PlasticFsConf);

                // The flag's 7 beats the file's 5, 4 comes from the file, the flag's 0 days gives
                // TimeSpan.Zero, and False is read as a boolean.
                Assert.Equal(7, config.CacheMaxSizeInGb);
                Assert.Equal(4, config.DownloadThreadsCount);
                Assert.Equal(TimeSpan.Zero, config.DeletedWorkspaceStoragePeriod);
                Assert.False(config.EnableDefenderExclusions);
                // The mixed-case key's 50 is not applied, and the value containing = leaves
                // StorageBasePath null; EnablePredictiveDownload, set nowhere, is on.
                Assert.Equal(25, config.CacheFreePercentageIfTooBig);
                Assert.Null(config.StorageBasePath);
                Assert.True(config.EnablePredictiveDownload);

                // --tree alone selects single-workspace mode with that spec, and no drive is
                // chosen.
                Assert.True(cmdArgs.IsSingleWorkspaceMode);
                Assert.Equal("cs:2@game", cmdArgs.Spec);
                Assert.Null(cmdArgs.Drive);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void DeletedWorkspacesFileSkipsBadLinesAndKeepsDatesOnly()
        {
            Guid a = Guid.NewGuid(), b = Guid.NewGuid();
            string file = Path.GetTempFileName();
            try
            {
                // Each line is an id, a colon and a date; the last line's time also contains a
                // colon, so it parses only if the line is split at the first colon.
                File.WriteAllLines(file, new[]
                {
                    a + ":2024-03-05",
                    "no separator",
                    "not-a-guid:2024-03-05",
                    b + ":not a date",
                    b + ":2024-03-06 14:20",
                });
                ErrorLog log = new ErrorLog();

                List<DeletedWorkspaceInfo> read = DeletedWorkspaceInfo.GetFromFile(file, log);

                Assert.Equal(new[] { a, b }, read.Select(w => w.Id));
                Assert.Equal(new DateTime(2024, 3, 6, 14, 20, 0), read[1].Deleted);
                Assert.Equal(3, log.Errors.Count);
                for (int i = 0; i < 3; i++)
                    Assert.Contains("'" + file + ":" + (i + 2) + "'", log.Errors[i]);

                // Saving writes only the date part, joins the lines with \n and adds no trailing
                // newline, so reading the file back gives midnight of that day instead of 14:20.
                DeletedWorkspaceInfo.SaveToFile(file, read);
                Assert.Equal(a + ":2024-03-05\n" + b + ":2024-03-06", File.ReadAllText(file));
                Assert.Equal(new DateTime(2024, 3, 6), DeletedWorkspaceInfo.GetFromFile(file, log)[1].Deleted);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Only ErrorFormat records anything; Error and the other calls are dropped, so Errors
        /// counts just the formatted errors.
        /// </summary>
        class ErrorLog : ILog
        {
            internal readonly List<string> Errors = new List<string>();

            public void ErrorFormat(string format, params object[] args) { Errors.Add(string.Format(format, args)); }
            public bool IsDebugEnabled() { return false; }
            public bool IsInfoEnabled() { return false; }
            public void Debug(object message) { }
            public void Info(object message) { }
            public void Warn(object message) { }
            public void Error(object message) { }
            public void Error(object message, Exception ex) { }
            public void DebugFormat(string format, params object[] args) { }
            public void InfoFormat(string format, params object[] args) { }
            public void WarnFormat(string format, params object[] args) { }
        }
    }
}
