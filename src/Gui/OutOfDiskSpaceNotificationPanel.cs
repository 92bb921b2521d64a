/*
 * Shows an out-of-disk-space notification with a title, one read-only line built by inserting the
 * affected path into a localized format string, and a button that copies the path. The constructor
 * builds the controls once, and SetOutOfDiskSpaceInfo stores the Info and fills the line. The copy
 * handler reads the stored Info, so that call has to come first. Unlike the other notification
 * panels, this one has no icon column.
 */
using System.Windows.Forms;

using Codice.LogWrapper;

namespace PlasticFs.Gui
{
    internal class OutOfDiskSpaceNotificationPanel : Panel
    {
        internal OutOfDiskSpaceNotificationPanel()
        {
            BuildComponents();
        }

        /// <summary>
        /// The localized text is a composite format whose {0} receives AffectedPath. A text with a
        /// stray brace, or with a placeholder index above 0, makes string.Format throw
        /// FormatException, and the finally block still resumes layout.
        /// </summary>
        internal void SetOutOfDiskSpaceInfo(OutOfDiskSpaceNotificationPanel.Info notificationInfo)
        {
            mInfo = notificationInfo;

            SuspendLayout();

            try
            {
                string outOfDiskSpaceTextMessage = Localization.Get().GetString(
                    Localization.Name.OutOfDiskSpaceText);

                mFileNameTextBox.Text = string.Format(outOfDiskSpaceTextMessage, notificationInfo.AffectedPath); ;
            }
            finally
            {
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// The Click handler is removed only for an explicit Dispose, and base.Dispose still
        /// disposes the children.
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
        /// Copies the raw AffectedPath, not the formatted sentence shown in the text box.
        /// </summary>
        void CopyPathButton_Click(object sender, System.EventArgs e)
        {
            Clipboard.SetText(mInfo.AffectedPath);
        }

        /// <summary>
        /// Both inner panels are built before being stacked between two top-docked margins, and
        /// firstPanel is added to this panel last, under one suspended layout.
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
        /// The info panel is 80 unscaled pixels high, and its text column fills the space between
        /// 16-pixel margins on the left and right. The title label has AutoSize off, so its fixed
        /// 22-pixel height holds, and the text box sits below it.
        /// </summary>
        Panel BuildFileInfoPanel()
        {
            Panel infoPanel = ControlBuilder.BuildPanelWithHeight(
                Dpi.Adjust(Measures.INFO_PANEL_HEIGHT), 
                DockStyle.Top);

            Label fileInfo = ControlBuilder.BuildTitleLabel(
                Localization.Get().GetString(
                    Localization.Name.OutOfDiskSpaceTitle), DockStyle.Top);

            fileInfo.AutoSize = false;
            fileInfo.Height = Dpi.Adjust(Measures.TITLE_HEIGHT);

            mFileNameTextBox = ControlBuilder.BuildReadOnlyTextBox(DockStyle.Top);

            Panel textMessageBoxPanel = ControlBuilder.BuildPanel(DockStyle.Fill);

            ControlPacker.AddControl(textMessageBoxPanel, fileInfo);
            ControlPacker.AddControl(textMessageBoxPanel, mFileNameTextBox);
            
            AddHorizontalSeparator(infoPanel, Measures.REGULAR_MARGIN, DockStyle.Left);
            AddHorizontalSeparator(infoPanel, Measures.REGULAR_MARGIN, DockStyle.Right);
            ControlPacker.AddControl(infoPanel, textMessageBoxPanel);

            return infoPanel;
        }

        /// <summary>
        /// The copy button is docked right, with a 16-pixel margin added after it; Dispose removes
        /// the Click subscription made here.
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

            AddHorizontalSeparator(buttonsPanel, Measures.REGULAR_MARGIN, DockStyle.Right);

            return buttonsPanel;
        }

        /// <summary>
        /// Both helpers scale the given size with Dpi.Adjust, so callers pass unscaled Measures
        /// values.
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

        TextBox mFileNameTextBox;
        Button mCopyPathButton;
        OutOfDiskSpaceNotificationPanel.Info mInfo;

        static readonly ILog mLog = LogManager.GetLogger("OutOfDiskSpaceNotification");

        /// <summary>
        /// Immutable holder of the affected path. Equality compares the path ordinally, and the
        /// hash is the path string's own hash.
        /// </summary>
        public class Info
        {
            public readonly string AffectedPath;

            public Info(string affectedPath)
            {
                AffectedPath = affectedPath;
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

                return string.Equals(AffectedPath, info.AffectedPath);
            }

            public override int GetHashCode()
            {
                return AffectedPath.GetHashCode();
            }
        }

        /// <summary>
        /// Unscaled pixel sizes, scaled by Dpi.Adjust where they are used.
        /// </summary>
        static class Measures
        {
            internal const int TITLE_HEIGHT = 22;
            internal const int INFO_PANEL_HEIGHT = 80;
            internal const int BUTTONS_PANEL_HEIGHT = 30;
            internal const int REGULAR_MARGIN = 16;
            internal const int SMALL_MARGIN = 4;
        }
    }
}
