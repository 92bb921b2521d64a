/*
 * Checks that FsRequestStats counts calls by whole second, so a call leaves the five-second window
 * with its second.
 */
using System;

using PlasticFs.Writable;
using Xunit;

namespace PlasticFs.Tests
{
    public class FsRequestStatsTests
    {
        [Fact]
        public void CallsCountInTheSecondTheyFallIn()
        {
            FsRequestStats stats = new FsRequestStats(5);
            DateTime start = new DateTime(2024, 5, 1, 10, 0, 10, 900);

            stats.Add(PlasticFsMethods.Read, 3, start);
            // 200 ms later lands in second 11, while the first call stays in second 10.
            stats.Add(PlasticFsMethods.Read, 3, start.AddMilliseconds(200));

            // Seconds 11 to 15 are the last five: the call at 10.9 has left them.
            Assert.Equal(1, stats.GetCurrentData(start.AddMilliseconds(4600)).LastSecondRequestCount);
        }
    }
}
