/*
 * Builds a notification panel with an icon beside a bold title and a message rendered as RTF, plus
 * a button that copies the plain text to the clipboard. The constructor lays out every control
 * once, and the error stock icon fills the picture box as a placeholder. SetNotificationInfo then
 * stores an Info, escapes its title and message into MESSAGE_FORMAT, and swaps the icon for the
 * stock shell icon mapped from the Info's icon level. The copy handler reads the stored Info, so
 * SetNotificationInfo has to run before the button is clicked, or mInfo is still null.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace PlasticFs.Gui
{
    internal class GenericNotificationPanel : Panel
    {
        internal GenericNotificationPanel()
        {
            BuildComponents();
        }

        /// <summary>
        /// Can be called again to replace the content, because each call rebuilds the whole RTF and
        /// loads a fresh icon. Layout is suspended so that both changes cost one layout pass in
        /// ResumeLayout(true), and the finally block resumes layout even when formatting throws.
        /// </summary>
        internal void SetNotificationInfo(GenericNotificationPanel.Info notificationInfo)
        {
            mInfo = notificationInfo;
            SuspendLayout();
            try
            {
                // Title and message go into the RTF template raw, so backslashes, braces and
                // newlines are escaped first. A null Title or Message throws here.
                mErrorMessageTextBox.Rtf = string.Format(
                    MESSAGE_FORMAT,
                    EscapeCharacters(mInfo.Title),
                    EscapeCharacters(mInfo.Message));

                // Replaces the placeholder error icon set in BuildErrorInfoPanel. For example,
                // Info.Icon.Lock maps to SIID_LOCK, and Shell32.LoadIcon turns that into a
                // System.Drawing.Icon.
                ControlBuilder.SetPictureBoxImageFromIcon(
                    mIcon,
                    Shell32.LoadIcon(NotificationIconToShell32Icon(notificationInfo.NotificationIcon)));
            }
            finally
            {
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// The click handler is unhooked only for an explicit Dispose (disposing true), not on the
        /// finalizer path; base.Dispose still disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                mCopyMessageButton.Click -= CopyMessageButton_Click;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Copies the raw Title and Message, not the escaped RTF. The text has the application name
        /// framed by dashed lines, then the title and the message, then a closing dashed line, each
        /// ended by AppendLine's newline.
        /// </summary>
        void CopyMessageButton_Click(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("---------------------------");
            sb.AppendLine(Localization.Get().GetString(Localization.Name.ApplicationName));
            sb.AppendLine("---------------------------");
            sb.AppendLine(mInfo.Title);
            sb.AppendLine(mInfo.Message);
            sb.AppendLine("---------------------------");

            Clipboard.SetText(sb.ToString());
        }

        /// <summary>
        /// Both inner panels are built first and then added to firstPanel between two top-docked
        /// margins, and firstPanel joins this panel last, all inside one suspended layout.
        /// </summary>
        void BuildComponents()
        {
            SuspendLayout();
            try
            {
                BackColor = ControlBuilder.Colors.NotificationBack;

                Panel firstPanel = ControlBuilder.BuildPanel(DockStyle.Fill);

                Panel errorInfoPanel = BuildErrorInfoPanel();
                Panel buttonsPanel = BuildButtonsPanel();

                AddVerticalSeparator(firstPanel, Measures.REGULAR_MARGIN, DockStyle.Top);
                ControlPacker.AddControl(firstPanel, errorInfoPanel);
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
        /// Creates mIcon and mErrorMessageTextBox, which SetNotificationInfo later writes, so this
        /// has to run from the constructor before any content is set. The picture box is 32 by 50
        /// before scaling and sits in a left column 32 wide, and the rich text box fills the
        /// remaining width.
        /// </summary>
        Panel BuildErrorInfoPanel()
        {
            Panel infoPanel = ControlBuilder.BuildPanelWithHeight(
                Dpi.Adjust(Measures.INFO_PANEL_HEIGHT),
                DockStyle.Top);

            mIcon = ControlBuilder.BuildPictureBox(
                DockStyle.Top,
                PictureBoxSizeMode.Zoom);
            mIcon.Size = new Size(
                Dpi.Adjust(Measures.NOTIFICATION_ICON_WIDTH),
                Dpi.Adjust(Measures.NOTIFICATION_ICON_HEIGHT));

            // The placeholder shown until SetNotificationInfo supplies the real icon level.
            ControlBuilder.SetPictureBoxImageFromIcon(
                mIcon,
                Shell32.LoadIcon(Shell32.SHSTOCKICONID.SIID_ERROR));

            Panel iconPanel = ControlBuilder.BuildPanelWithHeight(
                Dpi.Adjust(Measures.INFO_PANEL_HEIGHT), DockStyle.Left);
            iconPanel.Width = Dpi.Adjust(Measures.NOTIFICATION_ICON_WIDTH);

            Panel textMessageBoxPanel = ControlBuilder.
                BuildPanelWithHeight(Dpi.Adjust(Measures.INFO_PANEL_HEIGHT), DockStyle.Fill);

            mErrorMessageTextBox = ControlBuilder.BuildReadOnlyRichTextBox(DockStyle.Fill);

            ControlPacker.AddControl(iconPanel, mIcon);
            ControlPacker.AddControl(textMessageBoxPanel, mErrorMessageTextBox);

            // Margins of 16 unscaled pixels go on each side of the icon column and on the right
            // edge, and the fill-docked text panel is added after them.
            AddHorizontalSeparator(infoPanel, Measures.REGULAR_MARGIN, DockStyle.Left);
            ControlPacker.AddControl(infoPanel, iconPanel);
            AddHorizontalSeparator(infoPanel, Measures.REGULAR_MARGIN, DockStyle.Left);
            AddHorizontalSeparator(infoPanel, Measures.REGULAR_MARGIN, DockStyle.Right);
            ControlPacker.AddControl(infoPanel, textMessageBoxPanel);

            return infoPanel;
        }

        /// <summary>
        /// The copy button is docked right at 100 unscaled pixels wide, with a 16-pixel margin
        /// added after it. The Click subscription made here is the one Dispose removes.
        /// </summary>
        Panel BuildButtonsPanel()
        {
            Panel buttonsPanel = ControlBuilder.BuildPanelWithHeight(
                Dpi.Adjust(Measures.BUTTONS_PANEL_HEIGHT),
                DockStyle.Top);

            mCopyMessageButton = ControlBuilder.
                BuildButton(Localization.Get().GetString(
                    Localization.Name.CopyMessageButton),
                    DockStyle.Right);

            mCopyMessageButton.Width = Dpi.Adjust(Measures.COPY_MESSAGE_BUTTON_WIDTH);

            mCopyMessageButton.Click += CopyMessageButton_Click;

            ControlPacker.AddControl(buttonsPanel, mCopyMessageButton);

            AddHorizontalSeparator(buttonsPanel, Measures.REGULAR_MARGIN, DockStyle.Right);

            return buttonsPanel;
        }

        /// <summary>
        /// Both separator helpers scale the given size with Dpi.Adjust, so callers pass the
        /// unscaled values from Measures.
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
        /// Any value outside the five named cases, such as an integer cast to Info.Icon, falls
        /// through to SIID_WARNING.
        /// </summary>
        static Shell32.SHSTOCKICONID NotificationIconToShell32Icon(GenericNotificationPanel.Info.Icon notificationLevel)
        {
            switch (notificationLevel)
            {
                case GenericNotificationPanel.Info.Icon.Information:
                    return Shell32.SHSTOCKICONID.SIID_INFO;
                case GenericNotificationPanel.Info.Icon.Warning:
                    return Shell32.SHSTOCKICONID.SIID_WARNING;
                case GenericNotificationPanel.Info.Icon.Error:
                    return Shell32.SHSTOCKICONID.SIID_ERROR;
                case GenericNotificationPanel.Info.Icon.Lock:
                    return Shell32.SHSTOCKICONID.SIID_LOCK;
                case GenericNotificationPanel.Info.Icon.FixedDrive:
                    return Shell32.SHSTOCKICONID.SIID_DRIVEFIXED; 
            }

            return Shell32.SHSTOCKICONID.SIID_WARNING;
        }

        /// <summary>
        /// Escapes backslashes before braces and before turning newlines into \line. Doing it in
        /// the other order would double the backslash of each inserted \{, \} or \line. For
        /// example, "a\b{" followed by a newline and "c" becomes a\\b\{\line c. A character past
        /// ASCII is written as \u and its signed 16-bit code, as the RTF is read as 8-bit text.
        /// </summary>
        static string EscapeCharacters(string text)
        {
            StringBuilder result = new StringBuilder();
            foreach (char c in text.Replace("\\", "\\\\")
                .Replace("{", "\\{")
                .Replace("}", "\\}")
                .Replace("\n", "\\line "))
            {
                if (c > 127)
                    result.Append("\\u").Append((short)c).Append('?');
                else
                    result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Created in BuildErrorInfoPanel and updated by each SetNotificationInfo call; mInfo stays
        /// null until the first call.
        /// </summary>
        PictureBox mIcon;
        RichTextBox mErrorMessageTextBox;
        Button mCopyMessageButton;
        GenericNotificationPanel.Info mInfo;

        /// <summary>
        /// Doubled braces survive string.Format as single braces. {0} is shown bold at size 24
        /// half-points and {1} at size 20. The space after each control word ends it, so text
        /// that starts with a digit is not read as part of the size.
        /// </summary>
        const string MESSAGE_FORMAT = "{{\\rtf1\\ansi \\b\\fs24 {0}\\b0 \\line\\fs20 {1}}}";

        /// <summary>
        /// Unscaled pixel sizes, and every use passes them through Dpi.Adjust.
        /// </summary>
        static class Measures
        {
            internal const int REGULAR_MARGIN = 16;
            internal const int INFO_PANEL_HEIGHT = 100;
            internal const int BUTTONS_PANEL_HEIGHT = 30;
            internal const int NOTIFICATION_ICON_WIDTH = 32;
            internal const int NOTIFICATION_ICON_HEIGHT = 50;
            internal const int COPY_MESSAGE_BUTTON_WIDTH = 100;
            internal const int TITLE_HEIGHT = 22;
        };

        /// <summary>
        /// Immutable holder of icon level, title and message. Equals compares all three by value,
        /// and the strings compare ordinally through string.Equals.
        /// </summary>
        internal class Info
        {
            public readonly GenericNotificationPanel.Info.Icon NotificationIcon;
            public readonly string Title;
            public readonly string Message;

            public Info(GenericNotificationPanel.Info.Icon notificationIcon, string title, string message)
            {
                NotificationIcon = notificationIcon;
                Title = title;
                Message = message;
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

                return Object.Equals(NotificationIcon, info.NotificationIcon) &&
                    string.Equals(Title, info.Title) &&
                    string.Equals(Message, info.Message);
            }

            /// <summary>
            /// Hashes the same three fields that Equals compares, so equal Infos hash equally. The
            /// unchecked block lets the multiply-and-add overflow wrap instead of throwing when
            /// checked arithmetic is enabled.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hashCode = -1506838728;
                    hashCode = (hashCode * -1521134295) + NotificationIcon.GetHashCode();
                    hashCode = (hashCode * -1521134295) + Title.GetHashCode();
                    return (hashCode * -1521134295) + Message.GetHashCode();
                }
            }

            /// <summary>
            /// Each value here has its own case in NotificationIconToShell32Icon.
            /// </summary>
            public enum Icon
            {
                Information,
                Warning,
                Error,
                Lock,
                FixedDrive
            }
        }
    }
}
