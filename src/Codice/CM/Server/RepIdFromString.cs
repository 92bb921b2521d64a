/*
 * Turns text into a RepId. Plain unsigned digits give a single-part id, and "a_b" gives a two-part
 * id, so "12_3" gives RepId(12, 3).
 */
using System;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public static class RepIdFromString
    {
        public static RepId Get(ReadOnlySpan<char> input)
        {
            if (uint.TryParse(input, out uint resid))
            {
                return new RepId(resid);
            }

            // Only the first underscore splits the text, so "1_2_3" leaves "2_3" and returns
            // Invalid.
            int underscoreIndex = input.IndexOf('_');

            if (underscoreIndex < 0)
            {
                return RepId.Invalid;
            }

            if (!uint.TryParse(input.Slice(0, underscoreIndex), out resid))
            {
                return RepId.Invalid;
            }
            
            if (!uint.TryParse(input.Slice(underscoreIndex + 1), out uint serverResid))
            {
                return RepId.Invalid;
            }

            return new RepId(resid, serverResid);
        }
    }
}
