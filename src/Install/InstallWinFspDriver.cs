/*
 * Installs or reinstalls the WinFsp driver by downloading its MSI into a new temporary folder,
 * running msiexec elevated, and then polling the service list until the launcher service appears.
 * The version checks compare packed numbers built from major, minor and patch against the
 * download-version and reboot-threshold constants. Install and Upgrade ask the user first, and
 * Upgrade removes the old product, identified by the braced code in its uninstall string, before
 * installing. Errors are logged and turned into localized messages, and the bool result reports
 * success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading;

using Codice.LogWrapper;

using PlasticFs.Gui;

namespace PlasticFs.Install
{
    internal static class InstallWinFspDriver
    {
        internal static bool IsVersionUpToDate(uint currentVersion)
        {
            uint winfspDownloadVersion = BuildVersionNumber(
                WINFSP_DOWNLOAD_VERSION_MAJOR,
                WINFSP_DOWNLOAD_VERSION_MINOR,
                WINFSP_DOWNLOAD_VERSION_PATCH);

            // Up to date means at least the downloaded version; packed, 2.0.23075 is 33,577,507.
            return currentVersion >= winfspDownloadVersion;
        }

        internal static bool DoesVersionRequireToReboot(uint currentVersion)
        {
            uint winfspLastVersionRequiringToReboot = BuildVersionNumber(
                WINFSP_2023_BETA_1_VERSION_MAJOR,
                WINFSP_2023_BETA_1_VERSION_MINOR,
                WINFSP_2023_BETA_1_VERSION_PATCH);

            // The threshold 2.0.22327 packs to 33,576,759. An installed 2.0.22000 therefore needs
            // a reboot, while 2.0.22327 does not.
            return currentVersion < winfspLastVersionRequiringToReboot;
        }

        static uint BuildVersionNumber(uint major, uint minor, uint patch)
        {
            // Major goes in the top byte, minor from bit 16 and patch in the low 16 bits. Numeric
            // order matches version order only while minor stays below 256 and patch below 65,536.
            return patch | (minor << 16) | (major << 24);
        }

        internal static bool Install(out string resultMessage)
        {
            // A declined prompt is reported as a failure carrying the declined message.
            if (!UserAcceptsInstall())
            {
                resultMessage = Localization.Get().
                    GetString(Localization.Name.InstallWinFspDeclined);
                return false;
            }

            return DoInstall(out resultMessage);
        }

        internal static bool Upgrade(string uninstallString, out string resultMessage)
        {
            if (!UserAcceptsUpgrade())
            {
                resultMessage = Localization.Get().
                    GetString(Localization.Name.InstallWinFspDeclined);
                return false;
            }

            return DoReinstall(uninstallString, out resultMessage);
        }

        static bool DoReinstall(string uninstallString, out string resultMessage)
        {
            mLog.Debug("!!! Uninstalling previous WinFsp driver");

            try
            {
                // A failed brace parse or a failed msiexec launch ends here, before anything is
                // installed.
                UninstallMsi(
                    ParseProductFromUninstallString(uninstallString));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Could not uninstall WinFSP: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                resultMessage = Localization.Get().
                    GetString(Localization.Name.UninstallWinFspError);
                return false;
            }

            return DoInstall(out resultMessage);
        }

        static bool DoInstall(out string resultMessage)
        {
            mLog.Debug("!!! Installing WinFsp driver");

            DirectoryInfo installerDir = null;

            try
            {
                // Each run gets its own temporary folder, which the finally block deletes on every
                // path.
                installerDir = Directory.CreateTempSubdirectory();

                string installerPath = Path.Combine(
                    installerDir.FullName,
                    Path.GetFileName(WINFSP_DOWNLOAD_URI));

                DownloadWinFsp(installerPath);

                // The MSI is held open with read sharing while msiexec runs, so other processes
                // can read it but cannot write to it or delete it.
                using (FileStream installerLock = new FileStream(
                    installerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    InstallMsi(installerPath);
                }

                // Success is judged by the launcher service appearing, not by msiexec's exit code.
                // The one-minute limit starts after msiexec exits, with a check every 100 ms.
                TimeSpan MAX_WAIT_TIME = TimeSpan.FromMinutes(1);
                DateTime startOperationTime = DateTime.Now;

                mLog.DebugFormat(
                    "Waiting for WinFSP service to be started a max time of {0}.",
                    MAX_WAIT_TIME);

                while (!IsInstalled())
                {
                    if (DateTime.Now - startOperationTime > MAX_WAIT_TIME)
                    {
                        resultMessage = Localization.Get().
                            GetString(Localization.Name.InstallWinFspTimedOut);
                        return false;
                    }

                    Thread.Sleep(TimeSpan.FromMilliseconds(100));
                }
                resultMessage = Localization.Get().
                    GetString(Localization.Name.InstallWinFspSuccess);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Could not install WinFSP: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                // Any exception, whether from the download, the msiexec launch or the service
                // query, becomes a failure whose message includes the exception text.
                resultMessage = Localization.Get().
                    GetString(Localization.Name.InstallWinFspError, ex.Message);
                return false;
            }
            finally
            {
                // The recursive delete also removes the MSI; the null check covers a failure
                // before the folder was created.
                if (installerDir != null && Directory.Exists(installerDir.FullName))
                    Directory.Delete(installerDir.FullName, true);
            }
        }
        static bool IsInstalled()
        {
            // Only checks that a service with the launcher's name is registered, whatever its
            // state.
            return ServiceController.GetServices().
                   Where(s => s.ServiceName == WINFSP_SERVICE_NAME).
                   FirstOrDefault() != null;
        }

        static bool UserAcceptsInstall()
        {
            return ErrorForm.ShowYesOrNoQuestion(
                Localization.Get().GetString(Localization.Name.InstallWinFspAskForConfirmation));
        }

        static bool UserAcceptsUpgrade()
        {
            return ErrorForm.ShowYesOrNoQuestion(
                Localization.Get().GetString(Localization.Name.UpgradeWinFspAskForConfirmation));
        }

        /// <summary>
        /// Returns the text from the first opening brace through the first closing brace, braces
        /// included, so 'MsiExec.exe /X{AB-12}' gives '{AB-12}'. A missing brace, or a closing
        /// brace that comes first, throws.
        /// </summary>
        static string ParseProductFromUninstallString(string uninstallString)
        {
            if (string.IsNullOrEmpty(uninstallString))
                throw new Exception("Empty uninstall string.");

            int productStartPos = uninstallString.IndexOf("{");

            int productEndPos = uninstallString.IndexOf("}");

            if (productStartPos == -1 ||
                productEndPos == -1 ||
                productEndPos < productStartPos)
                throw new Exception(
                    string.Format("Failed to parse the uninstall string: '{0}'.", uninstallString));

            return uninstallString.Substring(
                productStartPos,
                productEndPos - productStartPos + 1);
        }

        static void DownloadWinFsp(string downloadPath)
        {
            mLog.DebugFormat("Downloading WinFSP installer to '{0}'", downloadPath);

            // CreateNew below throws if the file already exists, so a leftover file is removed
            // first.
            if (File.Exists(downloadPath))
                File.Delete(downloadPath);

            // This setting is process-wide and applies to later requests as well.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 |
                                       SecurityProtocolType.Tls12;

            using (WebResponse webResponse = WebRequest.Create(WINFSP_DOWNLOAD_URI).GetResponse())
            using (Stream downloadStream = webResponse.GetResponseStream())
            {
                using (FileStream fileStream = new FileStream(
                    downloadPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    downloadStream.CopyTo(fileStream);
                }
            }

            mLog.Debug("Installer correctly downloaded.");
        }

        static void InstallMsi(string msiPath)
        {
            // /i installs the package and /qn runs it with no UI.
            using (Process msiExec = BuildMsiExecProcess("/i \"{0}\" /qn", msiPath))
            {
                mLog.DebugFormat("Launching [{0}] with arguments [{1}] (verb: '{2}')",
                    msiExec.StartInfo.FileName,
                    msiExec.StartInfo.Arguments,
                    msiExec.StartInfo.Verb);

                msiExec.Start();

                mLog.Debug("Install process launched. Waiting for exit...");
                msiExec.WaitForExit();
                mLog.Debug("Install process exited.");
            }
        }

        static void UninstallMsi(string msiPath)
        {
            // /x removes the product named by its code, and /qb shows a basic progress UI.
            using (Process msiExec = BuildMsiExecProcess("/x \"{0}\" /qb", msiPath))
            {
                mLog.DebugFormat("Launching [{0}] with arguments [{1}] (verb: '{2}')",
                    msiExec.StartInfo.FileName,
                    msiExec.StartInfo.Arguments,
                    msiExec.StartInfo.Verb);

                msiExec.Start();

                mLog.Debug("Uninstall process launched. Waiting for exit...");
                msiExec.WaitForExit();
                mLog.Debug("Uninstall process exited.");
            }
        }

        static Process BuildMsiExecProcess(string format, params object[] args)
        {
            // UseShellExecute must be true for the runas verb to take effect, so msiexec starts
            // elevated after the consent prompt.
            return new Process()
            {
                StartInfo =
                {
                    FileName = MSI_EXEC,
                    UseShellExecute = true,
                    Verb = VERB_RUNAS,
                    Arguments = string.Format(
                        format,
                        args)
                }
            };
        }

        const string MSI_EXEC = "msiexec.exe";
        const string VERB_RUNAS = "runas";
        const string WINFSP_SERVICE_NAME = "WinFsp.Launcher";

        static readonly ILog mLog = LogManager.GetLogger("InstallWinFspDriver");
        const string WINFSP_DOWNLOAD_URI = "https://github.com/winfsp/winfsp/releases/download/v2.0/winfsp-2.0.23075.msi";
        const UInt32 WINFSP_DOWNLOAD_VERSION_MAJOR = 2;
        const UInt32 WINFSP_DOWNLOAD_VERSION_MINOR = 0;
        const UInt32 WINFSP_DOWNLOAD_VERSION_PATCH = 23075;
        const UInt32 WINFSP_2023_BETA_1_VERSION_MAJOR = 2;
        const UInt32 WINFSP_2023_BETA_1_VERSION_MINOR = 0;
        const UInt32 WINFSP_2023_BETA_1_VERSION_PATCH = 22327;
    }
}
