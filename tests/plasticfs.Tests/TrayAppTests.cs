/*
 * Drives the tray UI without showing it. One test fills the tray menu on a mounted workspace and
 * unmounts the workspace from it. The other checks the text a generic notification panel displays.
 * Tests in the client.conf collection do not run in parallel with each other.
 */
using System.Reflection;
using System.Windows.Forms;

using Fsp;
using PlasticFs.Gui;
using Xunit;

namespace PlasticFs.Tests
{
    [Collection("client.conf")]
    public class TrayAppTests
    {
        [Fact]
        public void TheMenuListsTheMountedWorkspaceAndUnmountsIt()
        {
            using (MountedWorkspace wk = new MountedWorkspace())
            {
                wk.WriteOnServer("game/1/a.txt", "a");
                wk.WriteOnServer("game/branches", "/main 1\n");
                wk.Mount("br:/main@game@local");

                TrayApp tray = new TrayApp(wk.Workspaces, new ShowNotification().GetNotificationQueue());
                // The menu is filled by the private Menu_Opening handler, so the test invokes it
                // by reflection, with the menu as sender and null event arguments.
                ContextMenuStrip menu = ((NotifyIcon)typeof(TrayApp).GetField(
                    "mNotifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray)).ContextMenuStrip;
                typeof(TrayApp).GetMethod("Menu_Opening", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(tray, new object[] { menu, null });

                ToolStripMenuItem workspace = (ToolStripMenuItem)
                    ((ToolStripMenuItem)menu.Items[0]).DropDownItems[0];
                Assert.Contains(wk.MountPoint, workspace.Text);

                // The third entry under the workspace unmounts it. Afterwards no drive is listed
                // and FileSystemHost.Find returns null.
                workspace.DropDownItems[2].PerformClick();

                Assert.Empty(wk.Workspaces.GetDrives());
                Assert.Null(FileSystemHost.Find(wk.MountPoint));
                menu.Items[1].PerformClick();
            }
        }

        [Fact]
        public void ANotificationShowsBracesLeadingDigitsAndAccentedLettersOfItsText()
        {
            GenericNotificationPanel panel = new GenericNotificationPanel();
            panel.SetNotificationInfo(new GenericNotificationPanel.Info(
                GenericNotificationPanel.Info.Icon.Error, "Bad value {x}", "3 files failed: expected '}' in caf\u00e9.txt"));

            RichTextBox text = (RichTextBox)typeof(GenericNotificationPanel).GetField(
                "mErrorMessageTextBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
            // Title and message are joined by a newline and shown verbatim, including the braces,
            // the leading 3 and the é.
            Assert.Equal("Bad value {x}\n3 files failed: expected '}' in caf\u00e9.txt", text.Text);
        }
    }
}
