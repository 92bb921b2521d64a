/*
 * Reads the desktop's logical DPI once, only on Windows, and turns it into scale factors against
 * 96 DPI that the GUI code uses to size controls and images. The static constructor fills the
 * public fields before any member is used; elsewhere they keep their defaults of 96 DPI and factor
 * 1, so every adjustment returns its input. All of the scaling methods use the horizontal factor
 * only.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace PlasticFs.Gui
{
    public static class Dpi
    {
        static Dpi()
        {
            // No gdi32 off Windows (Mono): the 96 DPI defaults stay.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                IntPtr desktop = g.GetHdc();
                Xdpi = GetDeviceCaps(desktop, (int)DeviceCap.LOGPIXELSX);
                Ydpi = GetDeviceCaps(desktop, (int)DeviceCap.LOGPIXELSY);

                // The factor is the DPI over 96: 144 DPI gives 1.5, and 120 DPI gives 1.25.
                DpiXFactor = Xdpi / 96;
                DpiYFactor = Ydpi / 96;
            }
        }

        /// <summary>
        /// Returns a new bitmap that the caller owns, and leaves the source image unchanged. At
        /// factor 1.5 a 32 by 32 image becomes 48 by 48. From factor 2 up, nearest-neighbor keeps
        /// the enlarged pixels sharp; below 2, bicubic smooths them.
        /// </summary>
        public static Image GetImageStretchedDpi(Image image)
        {
            Bitmap resultImage = new Bitmap(Adjust(image.Width), Adjust(image.Height));
            using (Graphics newGraphics = Graphics.FromImage(resultImage))
            {
                InterpolationMode interpolationMode = InterpolationMode.HighQualityBicubic;
                if (DpiXFactor > 2 ||
                    DpiXFactor >= 2)
                {
                    interpolationMode = InterpolationMode.NearestNeighbor;
                }
                newGraphics.InterpolationMode = interpolationMode;
                newGraphics.DrawImage(image, new Rectangle(0, 0, resultImage.Width, resultImage.Height));
            }
            return resultImage;
        }

        public static int Adjust(Int32 value)
        {
            // Truncates: 75 at factor 1.25 gives 93.
            return (Int32)(value * DpiXFactor);
        }

        public static float Adjust(float value)
        {
            return (float)(value * DpiXFactor);
        }

        public static int Unadjust(int value)
        {
            // Also truncates, so a round trip can lose a pixel: 93 at factor 1.25 gives 74.
            return (int)(value / DpiXFactor);
        }

        public static float DpiXFactor = 1;
        public static float DpiYFactor = 1;
        public static float Xdpi = 96;
        public static float Ydpi = 96;

        [DllImport("gdi32.dll", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
        private static extern int GetDeviceCaps(IntPtr hDC, int nIndex);

        private enum DeviceCap
        {
            LOGPIXELSX = 88,  // Logical pixels/inch in X
            LOGPIXELSY = 90   // Logical pixels/inch in Y
        }
    }
}
