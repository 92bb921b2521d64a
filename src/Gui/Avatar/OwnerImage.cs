using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PlasticFs.Gui.Avatar
{
    /// <summary>
    /// The picture of a lock holder: a file cached under the temp folder, named after the hash of
    /// the holder's email, or a glyph with the holder's initial when there is none.
    /// </summary>
    internal static class OwnerImage
    {
        internal static string GetPathForEmail(string email)
        {
            return Path.Combine(Path.GetTempPath(), AVATARS_DIR, GetEmailHash(email) + ".png");
        }

        internal static string GetEmailHash(string email)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(
                    Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()));

                StringBuilder result = new StringBuilder();
                foreach (byte b in hash)
                    result.Append(b.ToString("x2"));
                return result.ToString();
            }
        }

        /// <summary>
        /// Null when there is no cached file. The file is read into memory so it is not kept
        /// open, and a file that is not an image throws.
        /// </summary>
        internal static Image LoadFromDisk(string path)
        {
            if (!File.Exists(path))
                return null;

            return Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
        }

        internal static Image GenerateOwnerGlyph(string owner, int side)
        {
            Bitmap result = new Bitmap(side, side);
            using (Graphics g = Graphics.FromImage(result))
            using (Brush back = new SolidBrush(ControlBuilder.Colors.NotificationButtonBack))
            using (Brush fore = new SolidBrush(ControlBuilder.Colors.NotificationButtonFore))
            using (StringFormat centered = new StringFormat())
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(back, 0, 0, side - 1, side - 1);

                if (string.IsNullOrEmpty(owner))
                    return result;

                centered.Alignment = StringAlignment.Center;
                centered.LineAlignment = StringAlignment.Center;
                g.DrawString(owner.Substring(0, 1).ToUpperInvariant(), Fonts.Owner, fore,
                    new RectangleF(0, 0, side, side), centered);
            }
            return result;
        }

        const string AVATARS_DIR = "plasticfs-avatars";
    }
}
