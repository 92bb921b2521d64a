/*
 * Holds one Font instance per text role, created when the class loads and shared by every control
 * given that role, so disposing one would affect all of its users.
 */
using System.Drawing;

namespace PlasticFs.Gui
{
    internal static class Fonts
    {
        internal static readonly Font Default = new Font("Segoe UI", 9F);
        internal static readonly Font Header = new Font("Segoe UI", 12.1F);
        internal static readonly Font Title = new Font("Segoe UI", 12F, FontStyle.Bold);
        internal static readonly Font Subtitle = new Font("Segoe UI", 10F, FontStyle.Bold);
        internal static readonly Font Button = new Font("Segoe UI", 8.13F);
        internal static readonly Font Owner = new Font("Segoe UI", 14);
        internal static readonly Font Symbol = new Font("Lucida Sans Unicode", 15, FontStyle.Bold);
    }
}
