/*
 * Makes sure a recent enough WinFsp is present before the program goes on: it reads the installed
 * version from the registry, then installs, upgrades, or gives up. On any failure it shows the
 * message and ends the process with exit code 1, so a return from IfNeeded means the driver was
 * current or has just been installed.
 */
using System;

using PlasticFs.Gui;

namespace PlasticFs.Install
{
    internal static class InstallOrUpgradeWinFsp
    {
        internal static void IfNeeded()
        {
            uint currentWinFspVersion;
            string winfspCurrentUninstallString;

            if (!QueryRegistryAboutWinFsp.TryGetCurrent(
                out currentWinFspVersion,
                out winfspCurrentUninstallString))
            {
                FirstInstall();
                return;
            }

            if (InstallWinFspDriver.IsVersionUpToDate(currentWinFspVersion))
                return;

            // Old versions at or above the reboot threshold are upgraded in place; older ones stop
            // here with an error.
            if (!InstallWinFspDriver.DoesVersionRequireToReboot(currentWinFspVersion))
            {
                Upgrade(winfspCurrentUninstallString);
                return;
            }

            ErrorForm.ShowError(Localization.Get().
                GetString(Localization.Name.WinFspVersionIsTooOld));
            Environment.Exit(1);
        }

        static void FirstInstall()
        {
            string resultMessage;

            if (!InstallWinFspDriver.Install(out resultMessage))
            {
                ErrorForm.ShowError(resultMessage);
                Environment.Exit(1);
            }

            ErrorForm.ShowInfo(resultMessage);
        }

        static void Upgrade(string uinstallString)
        {
            string resultMessage;

            if (!InstallWinFspDriver.Upgrade(uinstallString, out resultMessage))
            {
                ErrorForm.ShowError(resultMessage);
                Environment.Exit(1);
            }

            ErrorForm.ShowInfo(resultMessage);
        }
    }
}
