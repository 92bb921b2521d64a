/*
 * Builds WinForms controls that share one look: the factories create panels, labels, picture
 * boxes, buttons and read-only text boxes, apply the Colors palette and the shared Fonts, and
 * scale the sizes they pass through Dpi. The two read-only box subclasses act as selectable labels
 * by hiding the caret on click, double-click and focus, through a user32 call wrapped so that a
 * missing entry point is ignored. The header, title, subtitle and close-symbol builders all start
 * from BuildLabel and then override color, font and alignment.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PlasticFs.Gui
{
    internal static class ControlBuilder
    {
        /// <summary>
        /// Palette shared by the builders: text boxes draw Text on NotificationBack, header labels
        /// and the close symbol draw HeaderText, and buttons use the NotificationButton pair.
        /// </summary>
        internal static class Colors
        {
            internal static readonly Color Text = Color.FromArgb(23, 42, 81);
            internal static readonly Color HeaderText = Color.White;
            internal static readonly Color HeaderBack = Color.FromArgb(65, 123, 251);
            internal static readonly Color NotificationBack = Color.FromArgb(218, 234, 255);
            internal static readonly Color NotificationButtonBack = Color.FromArgb(65, 123, 251);
            internal static readonly Color NotificationButtonFore = Color.White;
        }

        /// <summary>
        /// Borderless, read-only, wrapping text box that serves as a label whose text can still be
        /// selected and copied, and whose height follows the wrapped text.
        /// </summary>
        class ReadOnlyTextBox : TextBox
        {
            public ReadOnlyTextBox()
            {
                BorderStyle = BorderStyle.None;
                ReadOnly = true;
                WordWrap = true;
                Multiline = true;
            }

            /// <summary>
            /// The text is measured wrapped at the current Width and the height is truncated to an
            /// int, so a measured 45.6 becomes 45. Only a text change does this, so changing the
            /// width alone leaves the height as it was. The resize runs before base, so TextChanged
            /// handlers already see the new height.
            /// </summary>
            protected override void OnTextChanged(EventArgs e)
            {
                using (Graphics graphics = CreateGraphics())
                using (StringFormat format = new StringFormat())
                {
                    SizeF size = graphics.MeasureString(Text, Font, Width, format);
                    Height = (int)size.Height;
                }
                base.OnTextChanged(e);
            }

            /// <summary>
            /// A blinking caret in read-only text makes it look editable, so the caret is hidden on
            /// each click.
            /// </summary>
            protected override void OnClick(EventArgs e)
            {
                HideCaret(Handle);
                base.OnClick(e);
            }

            protected override void OnDoubleClick(EventArgs e)
            {
                SelectAll();
                HideCaret(Handle);
                base.OnDoubleClick(e);
            }

            /// <summary>
            /// Focus collapses any selection to the start, so text that is tabbed into is not
            /// highlighted.
            /// </summary>
            protected override void OnGotFocus(EventArgs e)
            {
                Select(0, 0);
                HideCaret(Handle);
                base.OnGotFocus(e);
            }
        }

        /// <summary>
        /// Rich-text counterpart with the same caret handling but no automatic height; its size
        /// comes from docking or from the caller.
        /// </summary>
        class ReadOnlyRichTextBox : RichTextBox
        {
            public ReadOnlyRichTextBox()
            {
                BorderStyle = BorderStyle.None;
                ReadOnly = true;
                WordWrap = true;
                Multiline = true;
            }

            protected override void OnClick(EventArgs e)
            {
                HideCaret(Handle);
                base.OnClick(e);
            }

            protected override void OnDoubleClick(EventArgs e)
            {
                SelectAll();
                HideCaret(Handle);
                base.OnDoubleClick(e);
            }

            protected override void OnGotFocus(EventArgs e)
            {
                Select(0, 0);
                HideCaret(Handle);
                base.OnGotFocus(e);
            }
        }


        [DllImport("user32.dll", EntryPoint = "HideCaret")]
        static extern bool User32HideCaret(IntPtr hWnd);

        /// <summary>
        /// Both box classes call this wrapper, so catching the missing entry point keeps clicks and
        /// focus working.
        /// </summary>
        static void HideCaret(IntPtr hWnd)
        {
            try
            {
                User32HideCaret(hWnd);
            }
            catch (EntryPointNotFoundException)
            {
                // No HideCaret off Windows (Mono): the caret stays.
            }
        }

        /// <summary>
        /// The height is used as given, in pixels, and is not passed through Dpi.
        /// </summary>
        internal static Panel BuildPanelWithHeight(int height, DockStyle dock)
        {
            Panel panel = new Panel();
            panel.Height = height;
            panel.Dock = dock;

            return panel;
        }

        internal static Panel BuildPanel(DockStyle dock)
        {
            Panel panel = new Panel();
            panel.Dock = dock;

            return panel;
        }

        internal static TextBox BuildReadOnlyTextBox(DockStyle dock)
        {
            return new ReadOnlyTextBox
            {
                Dock = dock, 
                ForeColor = Colors.Text,
                BackColor = Colors.NotificationBack,
                Font = Fonts.Default
            };
        }

        internal static RichTextBox BuildReadOnlyRichTextBox(DockStyle dock)
        {
            return new ReadOnlyRichTextBox
            {
                Dock = dock,
                ForeColor = Colors.Text,
                BackColor = Colors.NotificationBack,
                Font = Fonts.Default
            };
        }

        internal static PictureBox BuildPictureBox(DockStyle dock, PictureBoxSizeMode sizeMode)
        {
            return new PictureBox()
            {
                Dock = dock,
                SizeMode = sizeMode,
            };
        }

        /// <summary>
        /// The icon bitmap is only a source: GetImageStretchedDpi draws it into a new bitmap, so
        /// the temporary one is disposed here and the picture box keeps the scaled copy.
        /// </summary>
        internal static void SetPictureBoxImageFromIcon(PictureBox pictureBox, Icon icon)
        {
            using (Image image = icon.ToBitmap())
            {
                pictureBox.Image = Dpi.GetImageStretchedDpi(image);
            }
        }

        internal static PictureBox BuildPictureBoxFromIcon(Icon icon, DockStyle dock, PictureBoxSizeMode sizeMode)
        {
            PictureBox pictureBox = BuildPictureBox(dock, sizeMode);
            SetPictureBoxImageFromIcon(pictureBox, icon);

            return pictureBox;
        }

        /// <summary>
        /// Invisible spacer. Docking decides which size counts, so the width matters for Left or
        /// Right docking and is taken in raw pixels.
        /// </summary>
        internal static Panel BuildHorizontalSeparator(int width, DockStyle dock)
        {
            Panel separator = new Panel();
            separator.Dock = dock;
            separator.BackColor = Color.Transparent;
            separator.Width = width;

            return separator;
        }

        internal static Panel BuildVerticalSeparator(int height, DockStyle dock)
        {
            Panel separator = new Panel();
            separator.Dock = dock;
            separator.BackColor = Color.Transparent;
            separator.Height = height;

            return separator;
        }

        internal static Label BuildHeaderLabel(string text, DockStyle dock)
        {
            Label label = BuildLabel(text, dock);
            label.ForeColor = Colors.HeaderText;
            label.Font = Fonts.Header;
            label.TextAlign = ContentAlignment.MiddleLeft;

            return label;
        }

        internal static Label BuildTitleLabel(string text, DockStyle dock)
        {
            Label label = BuildLabel(text, dock);
            label.ForeColor = Colors.Text;
            label.Font = Fonts.Title;

            return label;
        }

        internal static Label BuildSubtitleLabel(string text, DockStyle dock)
        {
            Label label = BuildLabel(text, dock);
            label.ForeColor = Colors.Text;
            label.Font = Fonts.Subtitle;

            return label;
        }

        /// <summary>
        /// AutoSize is turned off and the size is set to the measured text in the symbol font, so
        /// the clickable area is just the glyph. The hand cursor marks it as clickable; no click
        /// handler is attached here.
        /// </summary>
        internal static Control BuildCloseSymbol(DockStyle dock)
        {
            Label symbol = BuildLabel("\xD7", dock);
            symbol.ForeColor = Colors.HeaderText;
            symbol.Font = Fonts.Symbol;
            symbol.TextAlign = ContentAlignment.MiddleRight;
            symbol.AutoSize = false;
            symbol.Size = TextRenderer.MeasureText("\xD7", symbol.Font);
            symbol.Cursor = Cursors.Hand;

            return symbol;
        }

        /// <summary>
        /// The size and the border go through Dpi. At a factor of 1.5 the button is 112 by 45 and
        /// the border stays 1, because Adjust truncates 1.5 to 1.
        /// </summary>
        internal static Button BuildButton(string text, DockStyle dock)
        {
            Button button = new Button
            {
                Dock = dock,
                Font = Fonts.Button,
                Text = text,
                Size = new Size(Dpi.Adjust(75), Dpi.Adjust(30))
            };

            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = Dpi.Adjust(1);
            button.BackColor = Colors.NotificationButtonBack;
            button.ForeColor = Colors.NotificationButtonFore;
            
            return button;
        }

        /// <summary>
        /// Common base for the label builders: only text and dock are set, and every other property
        /// stays at the Label default.
        /// </summary>
        static Label BuildLabel(string text, DockStyle dock)
        {
            return new Label
            {
                Text = text,
                Dock = dock
            };
        }
    }
}
