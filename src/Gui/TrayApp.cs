/*
 * Runs the tray icon, whose menu lists the mounted workspaces afresh each time it opens, with an
 * exit item below them. Each workspace gets actions to open it, show its stats, or unmount it. A
 * Windows Forms timer polls the notification queue. When no notification window is open, it peeks
 * at the head of the queue, builds the matching panel and shows it in a borderless window in the
 * screen corner. Closing that window dequeues the head, so the next tick shows the following
 * notification. Exit stops the timer and the workspaces, then disposes the icon and ends the
 * message loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticFs.Gui
{
    /// <summary>
    /// The tray icon, its menu of mounted workspaces, and the notification window that shows the
    /// queued notifications one after the other. Everything here runs on the UI thread.
    /// </summary>
    internal class TrayApp : ApplicationContext
    {
        internal TrayApp(
            RunDynamicWorkspaces runDynamicWorkspaces,
            ShowNotification.NotificationQueue notificationQueue)
        {
            mRunDynamicWorkspaces = runDynamicWorkspaces;
            mNotificationQueue = notificationQueue;

            // Kept as a field so Menu_Opening can refill its drop-down every time the menu opens.
            mMountedWorkspacesMenuItem = new ToolStripMenuItem(
                Localization.Get().GetString(Localization.Name.MountedWorkspacesMenuItem));

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(mMountedWorkspacesMenuItem);
            menu.Items.Add(
                Localization.Get().GetString(Localization.Name.ExitMenuItem),
                null,
                ExitMenuItem_Click);
            // The workspaces are listed as they are when the menu opens.
            menu.Opening += Menu_Opening;

            mNotifyIcon = new NotifyIcon();
            mNotifyIcon.Icon = Shell32.LoadIcon(Shell32.SHSTOCKICONID.SIID_DRIVENET);
            mNotifyIcon.Text = Localization.Get().GetString(Localization.Name.ApplicationName);
            mNotifyIcon.ContextMenuStrip = menu;
            mNotifyIcon.Visible = true;

            // This is a Windows Forms timer, so its ticks run on the UI thread and can create
            // forms directly.
            mNotificationTimer = new Timer();
            mNotificationTimer.Interval = NOTIFICATION_CHECK_INTERVAL;
            mNotificationTimer.Tick += NotificationTimer_Tick;
            mNotificationTimer.Start();
        }

        void Menu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Items from the previous opening are removed first, so a workspace no longer mounted
            // is not listed.
            mMountedWorkspacesMenuItem.DropDownItems.Clear();

            foreach (PlasticFs drive in mRunDynamicWorkspaces.GetDrives())
                mMountedWorkspacesMenuItem.DropDownItems.Add(BuildWorkspaceMenuItem(drive.WorkspaceInfo));

            // With zero drives the item stays in the menu but is disabled.
            mMountedWorkspacesMenuItem.Enabled = mMountedWorkspacesMenuItem.DropDownItems.Count > 0;
        }

        ToolStripMenuItem BuildWorkspaceMenuItem(WorkspaceInfo wkInfo)
        {
            // The label is the name followed by the client path, so a workspace "main" at "W:\"
            // shows as "main (W:\)".
            ToolStripMenuItem result = new ToolStripMenuItem(
                string.Format("{0} ({1})", wkInfo.Name, wkInfo.ClientPath));

            result.DropDownItems.Add(
                Localization.Get().GetString(Localization.Name.OpenInExplorerMenuIem),
                null,
                delegate { OpenInExplorer(wkInfo); });
            result.DropDownItems.Add(
                Localization.Get().GetString(Localization.Name.ShowStatsMenuItem),
                null,
                delegate { ShowStats(wkInfo); });
            // Unmount hands the workspace to StopDriveAndRemove, and the next opening rebuilds the
            // list from GetDrives.
            result.DropDownItems.Add(
                Localization.Get().GetString(Localization.Name.UnmountMenuItem),
                null,
                delegate { mRunDynamicWorkspaces.StopDriveAndRemove(wkInfo); });

            return result;
        }

        static void OpenInExplorer(WorkspaceInfo wkInfo)
        {
            // Any exception is logged and swallowed, so the menu click shows the user nothing.
            try
            {
                // The shell opens a folder in the file explorer.
                Process.Start(wkInfo.ClientPath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Could not open '{0}': {1}", wkInfo.ClientPath, ex.Message);
            }
        }

        /// <summary>
        /// Shows the drive's own status file, read through the mounted drive.
        /// </summary>
        static void ShowStats(WorkspaceInfo wkInfo)
        {
            // The path is the workspace config folder under the client path, plus VFS_STATUS_FILE.
            string statsPath = Path.Combine(
                wkInfo.ClientPath, ClientConfig.Get().GetWkConfigDir(), VFS_STATUS_FILE);

            // A missing file shows an error that names the path instead of an empty message.
            if (!File.Exists(statsPath))
            {
                ErrorForm.ShowError(Localization.Get().GetString(
                    Localization.Name.MissingVfsStatsErrorMessage, statsPath));
                return;
            }

            ShowMessage.ShowWarning(File.ReadAllText(statsPath));
        }

        void ExitMenuItem_Click(object sender, EventArgs e)
        {
            // The timer stops first so no new notification window opens during shutdown, and the
            // icon is hidden at once, before the workspaces are stopped.
            mNotificationTimer.Stop();
            mNotifyIcon.Visible = false;

            mRunDynamicWorkspaces.Stop();

            mNotifyIcon.Dispose();
            // Ends the message loop this ApplicationContext runs.
            ExitThread();
        }

        /// <summary>
        /// The head of the queue stays queued while it is shown, so a duplicate of it is not
        /// queued again; it is dropped when its window closes, and the next one shows.
        /// </summary>
        void NotificationTimer_Tick(object sender, EventArgs e)
        {
            // Only one notification window is open at a time, and later notifications wait in the
            // queue until it closes.
            if (mNotificationForm != null)
                return;

            object notification;
            // When the queue is empty, nothing happens until the next tick.
            if (!mNotificationQueue.TryPeek(out notification))
                return;

            mNotificationForm = BuildNotificationForm(BuildNotificationPanel(notification));
            // The handler is attached before Show, so closing the window by any means advances the
            // queue.
            mNotificationForm.FormClosed += NotificationForm_FormClosed;
            mNotificationForm.Show();
        }

        void NotificationForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            mNotificationForm.FormClosed -= NotificationForm_FormClosed;
            // This is cleared before dequeuing, so the next tick may show the next entry.
            mNotificationForm = null;

            // The head is dropped only now, so the notification removed is exactly the one that
            // was shown.
            mNotificationQueue.DequeueAndDrop();
        }

        /// <summary>
        /// The panel is chosen by the notification's type, and anything that is neither a generic
        /// nor a locked-item info is cast to an out-of-disk-space info.
        /// </summary>
        static Panel BuildNotificationPanel(object notification)
        {
            GenericNotificationPanel.Info genericInfo = notification as GenericNotificationPanel.Info;
            if (genericInfo != null)
            {
                GenericNotificationPanel genericPanel = new GenericNotificationPanel();
                genericPanel.SetNotificationInfo(genericInfo);
                return genericPanel;
            }

            LockedItemNotificationPanel.Info lockedItemInfo = notification as LockedItemNotificationPanel.Info;
            if (lockedItemInfo != null)
            {
                LockedItemNotificationPanel lockedItemPanel = new LockedItemNotificationPanel();
                lockedItemPanel.SetLockItemInfo(lockedItemInfo);
                return lockedItemPanel;
            }

            OutOfDiskSpaceNotificationPanel outOfDiskSpacePanel = new OutOfDiskSpaceNotificationPanel();
            outOfDiskSpacePanel.SetOutOfDiskSpaceInfo((OutOfDiskSpaceNotificationPanel.Info)notification);
            return outOfDiskSpacePanel;
        }

        /// <summary>
        /// A borderless window over the tray corner: a header with the application name and a
        /// close symbol, then the panel.
        /// </summary>
        static Form BuildNotificationForm(Panel panel)
        {
            Form result = new Form();
            result.FormBorderStyle = FormBorderStyle.None;
            result.ShowInTaskbar = false;
            result.TopMost = true;
            // A manual start position lets the Location set below take effect.
            result.StartPosition = FormStartPosition.Manual;
            result.BackColor = ControlBuilder.Colors.NotificationBack;
            // The unscaled size is 420 wide by 32 + 162 = 194 high, before Dpi.Adjust.
            result.Size = new Size(
                Dpi.Adjust(Measures.FORM_WIDTH),
                Dpi.Adjust(Measures.HEADER_HEIGHT + Measures.PANEL_HEIGHT));

            // The window sits flush with the bottom-right corner of the working area. For example,
            // a working area ending at (1920, 1040) with a 420×194 window gives a location of
            // (1500, 846).
            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            result.Location = new Point(
                workingArea.Right - result.Width, workingArea.Bottom - result.Height);

            Panel header = ControlBuilder.BuildPanelWithHeight(
                Dpi.Adjust(Measures.HEADER_HEIGHT), DockStyle.Top);
            header.BackColor = ControlBuilder.Colors.HeaderBack;

            Control closeSymbol = ControlBuilder.BuildCloseSymbol(DockStyle.Right);
            // Clicking the symbol closes the form, which raises FormClosed and so dequeues this
            // notification.
            closeSymbol.Click += delegate { result.Close(); };

            ControlPacker.AddControl(header, closeSymbol);
            ControlPacker.AddControl(header, ControlBuilder.BuildHeaderLabel(
                Localization.Get().GetString(Localization.Name.ApplicationName),
                DockStyle.Fill));

            // The panel fills the space the header leaves.
            panel.Dock = DockStyle.Fill;

            ControlPacker.AddControl(result, header);
            ControlPacker.AddControl(result, panel);

            return result;
        }

        readonly RunDynamicWorkspaces mRunDynamicWorkspaces;
        readonly ShowNotification.NotificationQueue mNotificationQueue;
        readonly NotifyIcon mNotifyIcon;
        readonly ToolStripMenuItem mMountedWorkspacesMenuItem;
        readonly Timer mNotificationTimer;
        /// <summary>
        /// Null when no notification window is open, and the tick handler checks it as the
        /// one-at-a-time guard.
        /// </summary>
        Form mNotificationForm;

        /// <summary>
        /// Milliseconds between queue checks.
        /// </summary>
        const int NOTIFICATION_CHECK_INTERVAL = 500;
        const string VFS_STATUS_FILE = "vfs_status";

        static readonly ILog mLog = LogManager.GetLogger("TrayApp");

        /// <summary>
        /// Unscaled pixel sizes of the notification window, each passed through Dpi.Adjust before
        /// use.
        /// </summary>
        static class Measures
        {
            internal const int FORM_WIDTH = 420;
            internal const int HEADER_HEIGHT = 32;
            internal const int PANEL_HEIGHT = 162;
        }
    }
}
