/*
 * Writes the running program's quoted path under a fixed value name in the current user's Run key,
 * then tells the user the result. Any exception from the registry write is logged and shown as an
 * error, and is not rethrown.
 */
using System;

using Codice.LogWrapper;

using Microsoft.Win32;

namespace PlasticFs.Install
{
    /// <summary>
    /// Registers the program to run on the user's logon, in the user's Run key.
    /// </summary>
    internal static class InstallPlasticFS
    {
        internal static void ForUserLogin(ShowNotification notification)
        {
            IShowNotification showNotification = notification;
            Localization localization = Localization.Get();
            string title = localization.GetString(Localization.Name.InstalledApplicationShortcutTitle);

            try
            {
                using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(RUN_KEY))
                {
                    // The quotes keep a path with spaces as one command. CreateSubKey opens the
                    // key when it already exists, and SetValue overwrites an earlier entry of the
                    // same name.
                    runKey.SetValue(ENTRY_NAME, "\"" + Environment.ProcessPath + "\"");
                }

                showNotification.ShowInfo(title, localization.GetString(
                    Localization.Name.InstalledApplicationShortcutMessage));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Could not add the program to the user's startup: {0}", ex.Message);

                showNotification.ShowError(title, localization.GetString(
                    Localization.Name.InstallFailedApplicationShortcutMessage, ex.Message));
            }
        }

        const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ENTRY_NAME = "PlasticFS";

        static readonly ILog mLog = LogManager.GetLogger("InstallPlasticFS");
    }
}
