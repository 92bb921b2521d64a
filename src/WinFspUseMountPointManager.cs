/*
 * Reads and sets the WinFsp registry value that turns on its use of the mount point manager, under
 * the 32-bit view of HKLM. TryEnable runs REG elevated, waits for it, then reads the value back,
 * so its result reflects what the registry holds rather than the process exit status.
 */
using System;
using System.Diagnostics;

using Codice.LogWrapper;
using Codice.Utils;
using Microsoft.Win32;

namespace PlasticFs
{
    internal static class WinFspUseMountPointManager
    {
        const string VERB_RUNAS = "runas";
        const string WINFSP_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\WinFsp";
        const string USE_MOUNTPOINT_MANAGER = "MountUseMountmgrFromFSD";

        internal static bool IsEnabled()
        {
            // GetValue gives null when the key or value is missing, and a REG_DWORD comes back as
            // an int, so only 1 counts as enabled.
            object value = Registry.GetValue(WINFSP_KEY, USE_MOUNTPOINT_MANAGER, null);
            return value != null && (int)value == 1;
        }

        internal static bool TryEnable()
        {
            mLog.Debug("!!! Enabling WinFsp Mount Point Manager feature");

            try
            {
                using (Process process = BuildRegistryAddProcess())
                {
                    mLog.DebugFormat("Launching [{0}] with arguments [{1}] (verb: '{2}')",
                        process.StartInfo.FileName, process.StartInfo.Arguments, process.StartInfo.Verb);

                    // If the user declines elevation, Start throws and the catch returns false.
                    process.Start();
                    mLog.Debug("Install process launched. Waiting for exit...");

                    process.WaitForExit();
                    mLog.Debug("Install process exited.");

                    return IsEnabled();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Exception prevented to enable WinFSP Mount Point Manager feature: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        static Process BuildRegistryAddProcess()
        {
            Process result = new Process();
            // The runas verb needs UseShellExecute; /f overwrites an existing value without
            // prompting.
            result.StartInfo = new ProcessStartInfo(
                "REG",
                string.Format("ADD {0} /v {1} /t REG_DWORD /d 1 /f", WINFSP_KEY, USE_MOUNTPOINT_MANAGER))
            {
                UseShellExecute = true,
                Verb = VERB_RUNAS
            };

            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("WinFspUseMountPointManager");
    }
}
