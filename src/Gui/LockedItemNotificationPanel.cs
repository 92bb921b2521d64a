/*
 * Shows a locked-item notification: an avatar for the lock holder, the locked file's name, the
 * holder, and a button that copies the full locked path. The constructor builds the controls once,
 * and SetLockItemInfo stores an Info and fills them. The avatar comes from a cached image file for
 * the holder when that file loads. Otherwise a generated glyph appears at once while a background
 * download writes the same file, and the main-thread continuation reloads it on success. A cached
 * file that fails to load is deleted, so a later call downloads it again.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Codice.Client.Common.Threading;
using Codice.LogWrapper;
using PlasticFs.Gui.Avatar;

namespace PlasticFs.Gui
{
    internal class LockedItemNotificationPanel : Panel
    {
        internal LockedItemNotificationPanel()
        {
            BuildComponents();
        }

        /// <summary>
        /// Only the file-name part of LockedPath is shown, for example "C:\ws\src\a.cs" shows
        /// "a.cs", while the copy button copies the whole path. Layout stays suspended until the
        /// avatar and both text boxes are set.
        /// </summary>
        internal void SetLockItemInfo(Info notificationInfo)
        {
            mInfo = notificationInfo;

            SuspendLayout();
            try
            {
                // Avatar loading can start a background download whose continuation changes the
                // picture box after this method returns.
                LoadNotificationIcon(mInfo.LockedBy, Dpi.Adjust(70));
                mFileNameTextBox.Text = System.IO.Path.GetFileName(mInfo.LockedPath); ;
                mLockHolderTextBox.Text = mInfo.LockedBy;
            }
            finally
            {
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// Copies the full LockedPath rather than the file name shown in the text box, and relies
        /// on SetLockItemInfo having set mInfo.
        /// </summary>
        void CopyPathButton_Click(object sender, System.EventArgs e)
        {
            Clipboard.SetText(mInfo.LockedPath);
        }

        /// <summary>
        /// The Click handler is removed only for an explicit Dispose; base.Dispose then disposes
        /// the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                mCopyPathButton.Click -= CopyPathButton_Click;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The cache path is derived from the holder text, and the download writes to that same
        /// path, so the reload after a download reads the new file. When the cached image loads,
        /// the method returns early and no download starts.
        /// </summary>
        void LoadNotificationIcon(string lockHolderData, int avatarIconSide)
        {
            string ownerGravatarFilePath = OwnerImage.GetPathForEmail(lockHolderData);

            Image ownerImgOnTmp = SafeLoadOwnerImageAndDeleteIfInvalid(ownerGravatarFilePath);

            if (ownerImgOnTmp != null)
            {
                mNotificationIconPictureBox.Image = ownerImgOnTmp;
                return;
            }

            mNotificationIconPictureBox.Image = OwnerImage.GenerateOwnerGlyph(
                lockHolderData, Dpi.Adjust(avatarIconSide));

            // Set by the background delegate and read by the main-thread continuation, so the
            // download result crosses between the two threads through this captured variable.
            bool downloadedOk = false;

            IThreadWaiter waiter = ThreadWaiter.GetWaiter();
            waiter.Execute(
                // Runs on background thread
                delegate
                {
                    downloadedOk = DownloadGravatar.TryDownloadGravatar(lockHolderData, ownerGravatarFilePath);
                },
                // Continues back on main thread
                delegate
                {
                    // A download that throws is only logged with the holder and message, and the
                    // glyph stays.
                    if (waiter.Exception != null)
                    {
                        mLog.ErrorFormat("There was an error downloading Gravatar image for '{0}': {1}",
                            lockHolderData, waiter.Exception.Message);
                        return;
                    }

                    // A download that reports failure without throwing leaves the glyph in place
                    // and logs nothing.
                    if (!downloadedOk)
                    {
                        return;
                    }

                    try
                    {
                        // Any failure while loading or assigning the downloaded image is
                        // swallowed, and the glyph stays.
                        Image downloadedImg = SafeLoadOwnerImageAndDeleteIfInvalid(ownerGravatarFilePath);
                        if (downloadedImg != null)
                            mNotificationIconPictureBox.Image = downloadedImg;
                    }
                    catch
                    {
                    }
                });
        }

        /// <summary>
        /// Builds the info and buttons panels first, then stacks them between two top-docked
        /// margins inside firstPanel, which is added to this panel last, all under one suspended
        /// layout.
        /// </summary>
        void BuildComponents()
        {
            SuspendLayout();
            try
            {
                BackColor = ControlBuilder.Colors.NotificationBack;

                Panel firstPanel = ControlBuilder.BuildPanel(DockStyle.Fill);

                Panel fileInfoPanel = BuildFileInfoPanel();
                Panel buttonsPanel = BuildButtonsPanel();

                AddVerticalSeparator(firstPanel, Measures.REGULAR_MARGIN, DockStyle.Top);
                ControlPacker.AddControl(firstPanel, fileInfoPanel);
                ControlPacker.AddControl(firstPanel, buttonsPanel);
                AddVerticalSeparator(firstPanel, Measures.REGULAR_MARGIN, DockStyle.Top);

                ControlPacker.AddControl(this, firstPanel);
            }
            finally
            {
                ResumeLayout();
            }
        }

        /// <summary>
        /// The picture box is 70 by 70 unscaled in a left column 70 wide. The text column stacks a
        /// title label 22 high, the file-name box, a "locked by" label 20 high and the holder box,
        /// all docked top.
        /// </summary>
        Panel BuildFileInfoPanel()
        {
            Panel infoPanel = ControlBuilder.BuildPanelWithHeight(Dpi.Adjust(Measures.INFO_PANEL_HEIGHT), DockStyle.Top);

            mNotificationIconPictureBox = ControlBuilder.
                BuildPictureBox(DockStyle.Top, PictureBoxSizeMode.Zoom);


            mNotificationIconPictureBox.Size = new Size(
                Dpi.Adjust(Measures.NOTIFICATION_ICON_WIDTH),
                Dpi.Adjust(Measures.NOTIFICATION_ICON_HEIGHT));

            Panel iconPanel = ControlBuilder.BuildPanelWithHeight(
                Dpi.Adjust(Measures.INFO_PANEL_HEIGHT), DockStyle.Left);

            iconPanel.Width = Dpi.Adjust(Measures.NOTIFICATION_ICON_WIDTH);

            Panel textMessageBoxPanel = ControlBuilder.
                BuildPanelWithHeight(Dpi.Adjust(Measures.INFO_PANEL_HEIGHT), DockStyle.Fill);

            Label fileInfo = ControlBuilder.BuildTitleLabel(
                Localization.Get().GetString(Localization.Name.ItemLockedTitle),
                DockStyle.Top);

            // A label with AutoSize on sizes itself to its text and would override the fixed
            // Height set next.
            fileInfo.AutoSize = false;
            fileInfo.Height = Dpi.Adjust(Measures.TITLE_HEIGHT);

            mFileNameTextBox = ControlBuilder.BuildReadOnlyTextBox(DockStyle.Top);

            Label lockedByInfo = ControlBuilder.BuildSubtitleLabel(
                Localization.Get().GetString(Localization.Name.ItemLockedBy),
                DockStyle.Top);

            lockedByInfo.AutoSize = false;
            lockedByInfo.Height = Dpi.Adjust(Measures.LOCKED_BY_HEIGHT);

            mLockHolderTextBox = ControlBuilder.BuildReadOnlyTextBox(DockStyle.Top);

            ControlPacker.AddControl(iconPanel, mNotificationIconPictureBox);
            ControlPacker.AddControl(textMessageBoxPanel, fileInfo);
            ControlPacker.AddControl(textMessageBoxPanel, mFileNameTextBox);
            ControlPacker.AddControl(textMessageBoxPanel, lockedByInfo);
            ControlPacker.AddControl(textMessageBoxPanel, mLockHolderTextBox);

            AddHorizontalSeparator(infoPanel, Measures.REGULAR_MARGIN, DockStyle.Left);
            ControlPacker.AddControl(infoPanel, iconPanel);
            AddHorizontalSeparator(infoPanel, Measures.REGULAR_MARGIN, DockStyle.Left);
            AddHorizontalSeparator(infoPanel, Measures.REGULAR_MARGIN, DockStyle.Right);
            ControlPacker.AddControl(infoPanel, textMessageBoxPanel);

            return infoPanel;
        }

        /// <summary>
        /// To the left of the copy button, the button row holds a 4-pixel margin, then an empty
        /// 125-pixel gap of LET_ME_EDIT_BUTTON_WIDTH, then a 16-pixel margin.
        /// </summary>
        Panel BuildButtonsPanel()
        {
            Panel buttonsPanel = ControlBuilder.BuildPanelWithHeight(
                Dpi.Adjust(Measures.BUTTONS_PANEL_HEIGHT), DockStyle.Top);

            mCopyPathButton = ControlBuilder.BuildButton(
                Localization.Get().GetString(Localization.Name.CopyPathButton),
                DockStyle.Right);

            mCopyPathButton.Click += CopyPathButton_Click;

            ControlPacker.AddControl(buttonsPanel, mCopyPathButton);

            AddHorizontalSeparator(buttonsPanel, Measures.SMALL_MARGIN, DockStyle.Right);

            AddHorizontalSeparator(buttonsPanel, Measures.LET_ME_EDIT_BUTTON_WIDTH, DockStyle.Right);

            AddHorizontalSeparator(buttonsPanel, Measures.REGULAR_MARGIN, DockStyle.Right);

            return buttonsPanel;
        }

        /// <summary>
        /// Both separator helpers scale their size with Dpi.Adjust, so callers pass unscaled
        /// Measures values.
        /// </summary>
        static void AddHorizontalSeparator(
            Panel panel,
            int separatorWidth,
            DockStyle separatorDock)
        {
            ControlPacker.AddControl(
                panel,
                ControlBuilder.BuildHorizontalSeparator(
                    Dpi.Adjust(separatorWidth),
                    separatorDock));
        }

        static void AddVerticalSeparator(
            Panel panel, int separatorHeight, DockStyle separatorDock)
        {
            ControlPacker.AddControl(
                panel,
                ControlBuilder.BuildVerticalSeparator(
                    Dpi.Adjust(separatorHeight),
                    separatorDock));
        }

        /// <summary>
        /// Any exception from loading is logged, and the file is deleted if it exists, so a bad
        /// cached image is not reused. The method then returns null, which callers treat as "no
        /// usable image".
        /// </summary>
        static Image SafeLoadOwnerImageAndDeleteIfInvalid(string path)
        {
            try
            {
                return OwnerImage.LoadFromDisk(path);
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("Image cannot be loaded from file '{0}'. Error: {1}",
                    path, ex.Message);

                if (File.Exists(path))
                    File.Delete(path);
                return null;
            }
        }

        /// <summary>
        /// Created in BuildFileInfoPanel; mInfo stays null until SetLockItemInfo is first called.
        /// </summary>
        PictureBox mNotificationIconPictureBox;
        TextBox mFileNameTextBox;
        TextBox mLockHolderTextBox;
        Button mCopyPathButton;
        Info mInfo;

        /// <summary>
        /// Static and shared by all instances; it records image-load and download failures.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("LockedItemNotification");

        /// <summary>
        /// Immutable pair of locked path and holder with value equality, where both strings compare
        /// ordinally.
        /// </summary>
        public class Info
        {
            public readonly string LockedPath;
            public readonly string LockedBy;

            public Info(string lockedPath, string lockedBy)
            {
                LockedPath = lockedPath;
                LockedBy = lockedBy;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }

                Info info = obj as Info;
                if (info == null)
                {
                    return false;
                }

                return string.Equals(LockedPath, info.LockedPath) &&
                    string.Equals(LockedBy, info.LockedBy);
            }

            /// <summary>
            /// Hashes the same two fields that Equals compares, and unchecked lets the
            /// multiply-and-add wrap on overflow.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hashCode = -2027755774;
                    hashCode = (hashCode * -1521134295) + LockedPath.GetHashCode();
                    return (hashCode * -1521134295) + LockedBy.GetHashCode();
                }
            }
        }

        /// <summary>
        /// Unscaled pixel sizes passed through Dpi.Adjust at each use; the avatar here is square.
        /// </summary>
        static class Measures
        {
            internal const int TITLE_HEIGHT = 22;
            internal const int LOCKED_BY_HEIGHT = 20;
            internal const int INFO_PANEL_HEIGHT = 100;
            internal const int BUTTONS_PANEL_HEIGHT = 30;
            internal const int NOTIFICATION_ICON_WIDTH = 70;
            internal const int NOTIFICATION_ICON_HEIGHT = 70;
            internal const int REGULAR_MARGIN = 16;
            internal const int SMALL_MARGIN = 4;
            internal const int LET_ME_EDIT_BUTTON_WIDTH = 125;
        }
    }
}
