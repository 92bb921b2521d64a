/*
 * Adds, removes and moves Windows Defender real-time protection exclusions by running a hidden,
 * elevated PowerShell command built from format strings. Each public entry point first asks WMI
 * whether Defender is reported as enabled. It then asks the user to confirm, runs the command and
 * reports the result through the supplied notification interface. The private Defender helpers
 * build the command text, log, and hand it to RunPrivilegedProcess. Its error text becomes a
 * message suffix. Only the first-run path falls back to warning the user when Defender is off but
 * another security product is enabled.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;

using Codice.LogWrapper;

using PlasticFs.Gui;

namespace PlasticFs
{
    static class ExcludeFromRtp
    {
        static readonly ILog mLog = LogManager.GetLogger("ExcludeFromRtp");

        const string POWERSHELL = "powershell.exe";
        const string ADD_RULE_CMD = "Add-MpPreference";
        const string REMOVE_RULE_CMD = "Remove-MpPreference";
        /// <summary>
        /// The runas verb asks the shell for elevation; it only takes effect because
        /// RunPrivilegedProcess sets UseShellExecute.
        /// </summary>
        const string VERB_RUNAS = "runas";

        /// <summary>
        /// These switches stop PowerShell from reading input, writing output or prompting. {0}
        /// receives the whole command text, which in the move case holds two statements separated
        /// by a semicolon.
        /// </summary>
        const string POWERSHELL_ARGS_FORMAT =
            "-inputformat none -outputformat none -NonInteractive -Command {0}";
        /// <summary>
        /// {0} is the cmdlet and {1} an already escaped path. The path sits in single quotes, a
        /// PowerShell literal string, inside double quotes, giving for example Add-MpPreference
        /// -ExclusionPath "'C:\cache'".
        /// </summary>
        const string EXCLUSION_PATH_FORMAT =
            "{0} -ExclusionPath \"'{1}'\"";
        /// <summary>
        /// A single cmdlet call adds a process exclusion ({1}, the executable) and a path exclusion
        /// ({2}, the cache), so first run starts only one elevated process.
        /// </summary>
        const string FIRST_EXECUTION_EXCLUSION_FORMAT =
            "{0} -ExclusionProcess \"'{1}'\" -ExclusionPath \"'{2}'\"";

        /// <summary>
        /// Offers to exclude the executable as a process and the cache root as a path. Because the
        /// method returns nothing, results reach the caller only through showNotification.
        /// </summary>
        internal static void AddFirstRunExclusions(
            string plasticFsExePath,
            string cacheBasePath,
            IShowNotification showNotification)
        {
            if (!IsWindowsDefenderEnabled())
            {
                // Reached when Defender is absent or not enabled. With no enabled security product
                // at all there is nothing to warn about, so the method returns silently.
                if (!IsAnySecurityProviderEnabled())
                    return;

                // Another product is enabled, so no Defender rule is attempted; the warning gets
                // the executable path and then the cache path as message arguments.
                ShowInfo(showNotification,
                    Localization.Name.WarnAnotherAntivirusEnabledTitle,
                    Localization.Name.WarnAnotherAntivirusEnabledMessage,
                    plasticFsExePath, cacheBasePath);
                return;
            }

            // interactive
            if (!ErrorForm.ShowYesOrNoQuestion(Localization.Get().GetString(
                    Localization.Name.AddExclusionPathAskForConfirmationFirstRun,
                    cacheBasePath,
                    plasticFsExePath,
                    Environment.NewLine)))
            {
                return;
            }

            // A declined elevation prompt or a nonzero PowerShell exit code both make this false.
            if (!AddFirstExecutionExclusionsToDefender(cacheBasePath, plasticFsExePath,
                out string errorMsg))
            {
                // The message arguments here are the cache path, then the executable path, then
                // the error suffix. This order must match the localized message's placeholders,
                // and it is the reverse of the warning above.
                ShowError(showNotification,
                    Localization.Name.AddExclusionPathFirstRunFailedTitle,
                    Localization.Name.AddExclusionPathFirstRunFailedMessage,
                    cacheBasePath, plasticFsExePath, BuildErrorMsgForNotification(errorMsg));
                return;
            }

            ShowInfo(showNotification,
                Localization.Name.AddExclusionPathFirstRunSuccessTitle,
                Localization.Name.AddExclusionPathFirstRunSuccessMessage,
                cacheBasePath, plasticFsExePath);
        }

        /// <summary>
        /// Follows the same check, confirm, run and notify sequence as the first-run method, but
        /// for one path exclusion. If Defender is not enabled it returns silently without checking
        /// for other products.
        /// </summary>
        internal static void AddExclusionPath(
            string path, IShowNotification showNotification)
        {
            if (!IsWindowsDefenderEnabled())
                return;

            // interactive
            if (!ErrorForm.ShowYesOrNoQuestion(Localization.Get().GetString(
                    Localization.Name.AddExclusionPathAskForConfirmation,
                    path)))
                {
                return;
            }

            if (!AddNewExclusionPathToDefender(path, out string errorMsg))
            {
                ShowError(showNotification,
                    Localization.Name.AddExclusionPathFailedTitle,
                    Localization.Name.AddExclusionPathFailedMessage,
                    path, BuildErrorMsgForNotification(errorMsg));
                return;
            }

            ShowInfo(showNotification,
                Localization.Name.AddExclusionPathSuccessTitle,
                Localization.Name.AddExclusionPathSuccessMessage, path);
        }

        internal static void RemoveExclusionPath(string path, IShowNotification showNotification)
        {
            if (!IsWindowsDefenderEnabled())
                return;

            // interactive
            if (!ErrorForm.ShowYesOrNoQuestion(Localization.Get().GetString(
                    Localization.Name.RemoveExclusionPathAskForConfirmation,
                    path)))
            {
                return;
            }

            if (!RemoveExistingExclusionPathFromDefender(path, out string errorMsg))
            {
                ShowError(showNotification,
                    Localization.Name.RemoveExclusionPathFailedTitle,
                    Localization.Name.RemoveExclusionPathFailedMessage,
                    path, BuildErrorMsgForNotification(errorMsg));
                return;
            }

            ShowInfo(showNotification,
                Localization.Name.RemoveExclusionPathSuccessTitle,
                Localization.Name.RemoveExclusionPathSuccessMessage, path);
        }

        /// <summary>
        /// Swaps the exclusion for srcPath with one for dstPath in a single elevated PowerShell
        /// run. The user therefore confirms once and sees only one elevation prompt.
        /// </summary>
        internal static void MoveExclusionPath(
            string srcPath, string dstPath, IShowNotification showNotification)
        {
            if (!IsWindowsDefenderEnabled())
                return;

            // interactive
            if (!ErrorForm.ShowYesOrNoQuestion(Localization.Get().GetString(
                    Localization.Name.UpdateExclusionPathAskForConfirmation,
                    srcPath,
                    dstPath)))
            {
                return;
            }

            if (!MoveExistingExclusionPathInDefender(srcPath, dstPath, out string errorMsg))
            {
                ShowError(showNotification,
                    Localization.Name.MoveExclusionPathFailedTitle,
                    Localization.Name.MoveExclusionPathFailedMessage,
                    srcPath, dstPath, BuildErrorMsgForNotification(errorMsg));
                return;
            }

            ShowInfo(showNotification,
                Localization.Name.MoveExclusionPathSuccessTitle,
                Localization.Name.MoveExclusionPathSuccessMessage, srcPath, dstPath);
        }

        /// <summary>
        /// The title is looked up without arguments, while args fill the message placeholders;
        /// ShowError below does the same through the error channel.
        /// </summary>
        static void ShowInfo(
            IShowNotification showNotification,
            Localization.Name titleName,
            Localization.Name messageName,
            params string[] args)
        {
            Localization loc = Localization.Get();
            showNotification.ShowInfo(
                loc.GetString(titleName),
                loc.GetString(messageName, args));
        }

        static void ShowError(
            IShowNotification showNotification,
            Localization.Name titleName,
            Localization.Name messageName,
            params string[] args)
        {
            Localization loc = Localization.Get();
            showNotification.ShowError(
                loc.GetString(titleName),
                loc.GetString(messageName, args));
        }

        /// <summary>
        /// Returns true only when the elevated PowerShell process exits with code 0.
        /// </summary>
        static bool AddNewExclusionPathToDefender(string path, out string errorMsg)
        {
            mLog.DebugFormat(
                "About to add the following path to Windows Real Time Protection: '{0}'",
                path);

            bool result = RunPrivilegedProcess(
                POWERSHELL,
                string.Format(POWERSHELL_ARGS_FORMAT,
                    string.Format(EXCLUSION_PATH_FORMAT, ADD_RULE_CMD,
                        EscapeForPowerShell(path))),
                out errorMsg);

            if (!result)
            {
                mLog.ErrorFormat(
                    "Unable to add the following path to Windows Real Time Protection: '{0}'",
                    path);
            }

            return result;
        }

        /// <summary>
        /// {1} gets the executable and {2} the cache root, so the escaped values go in the opposite
        /// order to this method's parameters.
        /// </summary>
        static bool AddFirstExecutionExclusionsToDefender(
            string cacheBasePath, string plasticFsExePath, out string errorMsg)
        {
            mLog.DebugFormat(
                "About to add the following rules to Windows Real Time Protection: '{0}', '{1}'",
                cacheBasePath, plasticFsExePath);

            bool result = RunPrivilegedProcess(
                POWERSHELL,
                string.Format(POWERSHELL_ARGS_FORMAT,
                    string.Format(
                        FIRST_EXECUTION_EXCLUSION_FORMAT,
                        ADD_RULE_CMD,
                        EscapeForPowerShell(plasticFsExePath),
                        EscapeForPowerShell(cacheBasePath))),
                out errorMsg);

            if (!result)
            {
                mLog.ErrorFormat(
                    "Unable to add the following rules to Windows Real Time Protection: " +
                    "'{0}', '{1}'", cacheBasePath, plasticFsExePath);
            }

            return result;
        }

        static bool RemoveExistingExclusionPathFromDefender(string path, out string errorMsg)
        {
            mLog.DebugFormat(
                "About to remove the following path from Windows Real Time Protection: '{0}'",
                path);

            bool result = RunPrivilegedProcess(
                POWERSHELL,
                string.Format(POWERSHELL_ARGS_FORMAT,
                    string.Format(EXCLUSION_PATH_FORMAT, REMOVE_RULE_CMD,
                        EscapeForPowerShell(path))),
                out errorMsg);

            if (!result)
            {
                mLog.ErrorFormat(
                    "Unable to remove the following path from Windows Real Time Protection: " +
                    "'{0}'",
                    path);
            }

            return result;
        }

        static bool MoveExistingExclusionPathInDefender(
            string srcPath, string dstPath, out string errorMsg)
        {
            mLog.DebugFormat(
                "About to move the following path in Windows Real Time Protection: " +
                "'{0}' -> '{1}'",
                srcPath, dstPath);

            // The new path is added before the old one is removed, so a failure in between never
            // leaves both paths scanned. A failed add stops the command before the remove and
            // ends it with a nonzero exit code.
            bool result = RunPrivilegedProcess(
                POWERSHELL,
                string.Format(POWERSHELL_ARGS_FORMAT,
                    string.Format(EXCLUSION_PATH_FORMAT, ADD_RULE_CMD,
                        EscapeForPowerShell(dstPath)) +
                        " -ErrorAction Stop;" +
                        string.Format(EXCLUSION_PATH_FORMAT, REMOVE_RULE_CMD,
                            EscapeForPowerShell(srcPath))),
                out errorMsg);

            if (!result)
            {
                mLog.DebugFormat(
                    "Unable to move the following path in Windows Real Time Protection: " +
                    "'{0}' -> '{1}'",
                    srcPath, dstPath);
            }

            return result;
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside the single-quoted literal: C:\it's
        /// becomes C:\it''s. A null value yields an empty string instead of throwing.
        /// </summary>
        static string EscapeForPowerShell(string value)
        {
            return value?.Replace("'", "''") ?? string.Empty;
        }

        /// <summary>
        /// Starts the command through the shell with the runas verb, blocks until it exits and
        /// reports success as exit code 0. Because the shell starts the process, its output is not
        /// captured. A nonzero exit therefore returns false with errorMsg empty; only an exception,
        /// such as a declined elevation prompt, puts text in errorMsg.
        /// </summary>
        static bool RunPrivilegedProcess(string command, string args, out string errorMsg)
        {
            // Assigned first so every return path leaves the out parameter set. An empty value
            // produces no suffix in BuildErrorMsgForNotification.
            errorMsg = string.Empty;

            var info = new ProcessStartInfo();

            info.FileName = command;
            // Verb is honoured only when UseShellExecute is true; with false, the runas request
            // would be ignored.
            info.UseShellExecute = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.Verb = VERB_RUNAS;
            info.Arguments = args;

            Process process = new Process();
            process.StartInfo = info;

            try
            {
                process.Start();
                // With no timeout this blocks the calling thread until PowerShell ends, which
                // makes ExitCode valid on the next line.
                process.WaitForExit();
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                mLog.ErrorFormat(
                    "Error running privileged command ({0} {1}): {2}", command, args, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return false;
            }
            finally
            {
                process.Dispose();
            }
        }

        /// <summary>
        /// Reports whether any product in the local SecurityCenter2 namespace passes the state
        /// mask. Query failures are logged and count as false, so the first-run warning is skipped
        /// when WMI cannot be read.
        /// </summary>
        static bool IsAnySecurityProviderEnabled()
        {
            try
            {
                string scope = string.Format(@"\\{0}\root\SecurityCenter2", Environment.MachineName);
                ManagementScope wmiScope = new ManagementScope(scope);
                ObjectQuery query = new ObjectQuery("SELECT * FROM AntivirusProduct");
                using (ManagementObjectSearcher results = new ManagementObjectSearcher(wmiScope, query))
                using (ManagementObjectCollection products = results.Get())
                {
                    foreach (ManagementObject product in products.Cast<ManagementObject>())
                    {
                        using (product)
                        {
                            // A missing or differently typed property makes the cast throw, and
                            // the catch below turns that into false.
                            UInt32 productState = (UInt32)product.GetPropertyValue("productState");
                            // Only bits 12 to 15 are compared: a state of 0x61100 masks to 0x1000
                            // and counts, while 0x60100 masks to 0 and does not.
                            if ((0x1000 == (0xF000 & productState)))
                                return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Failed to query if there is a windows security provider is " +
                    "enabled: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Looks only for a product whose displayName equals "Windows Defender" by ordinal
        /// comparison, and returns that product's masked state. The first match decides and other
        /// products are skipped; no match or a query error gives false.
        /// </summary>
        static bool IsWindowsDefenderEnabled()
        {
            try
            {
                string scope = string.Format(@"\\{0}\root\SecurityCenter2", Environment.MachineName);
                ManagementScope wmiScope = new ManagementScope(scope);
                ObjectQuery query = new ObjectQuery("SELECT * FROM AntivirusProduct");
                using (ManagementObjectSearcher results = new ManagementObjectSearcher(wmiScope, query))
                using (ManagementObjectCollection products = results.Get())
                {
                    foreach (ManagementObject product in products.Cast<ManagementObject>())
                    {
                        using (product)
                        {
                            string displayName = (string)product.GetPropertyValue("displayName");
                            if ("Windows Defender" != displayName)
                                continue;

                            UInt32 productState = (UInt32)product.GetPropertyValue("productState");
                            return (0x1000 == (0xF000 & productState));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Failed to query if Windows Defender is enabled: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Turns the error text into a suffix passed as the last message argument: "Access is
        /// denied" becomes " : Access is denied", while null, empty or whitespace gives an empty
        /// string.
        /// </summary>
        static string BuildErrorMsgForNotification(string errorMsg)
        {
            return string.IsNullOrWhiteSpace(errorMsg) ? string.Empty : " : " + errorMsg;
        }
    }
}
