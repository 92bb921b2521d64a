/*
 * Checks that ForUserLogin registers the running executable as PlasticFS under the current user's
 * Run key and queues an information notification with the localized shortcut title and message.
 * The finally block then restores whatever Run value was there before.
 */
using System;

using Microsoft.Win32;
using PlasticFs.Gui;
using PlasticFs.Install;
using Xunit;

namespace PlasticFs.Tests
{
    public class InstallPlasticFSTests
    {
        [Fact]
        public void AddToStartupWritesTheUsersRunEntryAndTellsTheUser()
        {
            const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // CreateSubKey opens the key if it exists and creates it if not, so reading the old
            // value can't fail on a missing key.
            object before = Registry.CurrentUser.CreateSubKey(RUN_KEY).GetValue("PlasticFS");
            ShowNotification notification = new ShowNotification();
            try
            {
                InstallPlasticFS.ForUserLogin(notification);

                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RUN_KEY))
                    Assert.Equal("\"" + Environment.ProcessPath + "\"", run.GetValue("PlasticFS"));

                Localization localization = Localization.Get();
                // TryPeek leaves the notification queued; only the first queued one is checked.
                Assert.True(notification.GetNotificationQueue().TryPeek(out object shown));
                Assert.Equal(new GenericNotificationPanel.Info(
                    GenericNotificationPanel.Info.Icon.Information,
                    localization.GetString(Localization.Name.InstalledApplicationShortcutTitle),
                    localization.GetString(Localization.Name.InstalledApplicationShortcutMessage)),
                    shown);
            }
            finally
            {
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RUN_KEY))
                {
                    if (before == null)
                        run.DeleteValue("PlasticFS", false);
                    else
                        run.SetValue("PlasticFS", before);
                }
            }
        }
    }
}
