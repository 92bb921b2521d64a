/*
 * Parses text shaped as a hexadecimal revision id, a dash, then a decimal segment, so "1A-3"
 * yields revId 26 and segment 3.
 */
using System;
using System.Globalization;

namespace Codice.CM.PlasticCacheServer
{
    public static class RevIdAndSegmentFromString
    {
        public static bool TryGet(string input, out uint revId, out uint segment)
        {
            string[] sIds = input.Split('-');

            revId = 0;
            segment = 0;

            // Zero or several dashes, as in "1A" or "1A-3-4", fail.
            if (sIds.Length != 2)
                return false;

            if (!uint.TryParse(sIds[1], out segment))
                return false;

            if (!uint.TryParse(
                    sIds[0],
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture,
                    out revId))
                return false;

            return true;
        }
    }
}
