/*
 * Formats a byte count with binary units up to TB, keeping at most two decimals.
 */
namespace PlasticFs.AlnoVex
{
    public static class TextConversion
    {
        public static string GetFriendlySize(ulong byteSize)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unitIndex = 0;
            ulong fractionPart = 0;
            while (byteSize >= 1024 && unitIndex < units.Length - 1)
            {
                ++unitIndex;
                // Only the remainder from the last division is kept. For example, 1536 becomes 1
                // with fraction 512, shown as "1.5KB".
                fractionPart = byteSize % 1024;
                byteSize = byteSize / 1024;
            }
            double res = (double)byteSize + (double)fractionPart / 1024;
            return string.Format("{0:0.##}{1}", res, units[unitIndex]);
        }
    }
}
