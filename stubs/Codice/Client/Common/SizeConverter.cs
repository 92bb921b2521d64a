// Stand-in for the client library's size formatting: "512 bytes", "1.50 KB", "3.25 GB".
using System.Globalization;

namespace Codice.Client.Common
{
    public static class SizeConverter
    {
        public static string ConvertToSizeString(long size)
        {
            return size < 0 ? "-" + ConvertToSizeString((ulong)(-size)) : ConvertToSizeString((ulong)size);
        }

        public static string ConvertToSizeString(ulong size)
        {
            if (size < 1024)
                return size + " bytes";

            double value = size;
            int unit = -1;
            while (value >= 1024 && unit < UNITS.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString("0.00", CultureInfo.InvariantCulture) + " " + UNITS[unit];
        }

        static readonly string[] UNITS = { "KB", "MB", "GB", "TB" };
    }
}
