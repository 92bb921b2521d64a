/*
 * Checks RepIdFromString.Get against RepId's own text form: whatever RepId.ToString writes, for a
 * single number or a pair, is read back as an equal RepId. Malformed text yields RepId.Invalid.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Server;
using Xunit;

namespace PlasticFs.Tests
{
    public class RepIdFromStringTests
    {
        [Fact]
        public void ReadsBackWhatRepIdWrites()
        {
            Assert.Equal(new RepId(42), RepIdFromString.Get(new RepId(42).ToString().AsSpan()));
            Assert.Equal(new RepId(12, 3), RepIdFromString.Get(new RepId(12, 3).ToString().AsSpan()));
        }

        [Fact]
        public void MalformedTextIsInvalid()
        {
            Assert.Equal(RepId.Invalid, RepIdFromString.Get("12_3_4".AsSpan()));
            Assert.Equal(RepId.Invalid, RepIdFromString.Get("abc".AsSpan()));
        }
    }
}
