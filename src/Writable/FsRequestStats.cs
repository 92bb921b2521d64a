/*
 * Keeps sliding-window statistics of file system requests per method: the number of calls and the
 * total processing milliseconds over the last intervalToMonitorInSecs seconds. Two Track
 * instances, one for counts and one for time, each hold a ring of per-second columns per method
 * plus running totals. Every Add or read first advances the ring to the given time, clearing the
 * columns that fall out of the window. Callers get either grand totals or a per-method list with
 * averages.
 */
using System;
using System.Collections.Generic;
using Codice.Utils;

namespace PlasticFs.Writable
{
    public class FsRequestStats
    {
        /// <summary>
        /// Each track gets one row per PlasticFsMethods value, and rows are indexed by the value
        /// cast to int, so the values must run from zero without gaps.
        /// </summary>
        public FsRequestStats(
            int intervalToMonitorInSecs)
        {
            mIntervalToMonitorInSecs = intervalToMonitorInSecs;

            mLastSecondCallsPerMethod = new Track(
                Enum.GetValues(typeof(PlasticFsMethods)).Length,
                intervalToMonitorInSecs,
                SameSecond,
                SecondsBetween);

            mLastSecondCallsTimePerMethod = new Track(
                Enum.GetValues(typeof(PlasticFsMethods)).Length,
                intervalToMonitorInSecs,
                SameSecond,
                SecondsBetween);
        }

        public void Add(
            PlasticFsMethods methodCall,
            int procTimeMsec,
            DateTime now)
        {
            // One call is counted in the count track and its milliseconds are added to the time
            // track, both at the same timestamp.
            mLastSecondCallsPerMethod.Operation(now, (int)methodCall, 1);
            mLastSecondCallsTimePerMethod.Operation(
                now, (int)methodCall, procTimeMsec);
        }

        public class CurrentData
        {
            public int LastSecondRequestCount;
            public int LastSecondRequestTime;
        }

        public CurrentData GetCurrentData(DateTime now)
        {
            // Sums over all methods within the window, after each track rolls forward to now.
            return new CurrentData()
            {
                LastSecondRequestCount = mLastSecondCallsPerMethod.GetTotal(now),
                LastSecondRequestTime = mLastSecondCallsTimePerMethod.GetTotal(now),
            };
        }

        public MethodList GetMethodList(DateTime now)
        {
            int[] callsPerMethodInTheLastSec = mLastSecondCallsPerMethod.GetTotals(now);
            int[] timePerMethodInTheLastSec = mLastSecondCallsTimePerMethod.GetTotals(now);

            MethodList result = new MethodList();

            result.Items = new List<MethodInfo>(callsPerMethodInTheLastSec.Length);

            // The average is time divided by count, so 3 calls totalling 45 ms give 15. A method
            // with no calls keeps an average of 0.
            for (int i = 0; i < callsPerMethodInTheLastSec.Length; i++)
            {
                MethodInfo methodInfo = new MethodInfo();
                methodInfo.MethodName = (PlasticFsMethods)i;
                methodInfo.LastSecRequestCount = callsPerMethodInTheLastSec[i];
                methodInfo.LastSecRequestTime = timePerMethodInTheLastSec[i];

                if (methodInfo.LastSecRequestCount > 0)
                {
                    methodInfo.LastSecRequestAvg =
                        ((double)methodInfo.LastSecRequestTime) /
                        methodInfo.LastSecRequestCount;
                }

                result.Items.Add(methodInfo);
            }

            return result;
        }

        public class MethodList
        {
            public List<MethodInfo> Items;
        }

        public class MethodInfo
        {
            public PlasticFsMethods MethodName;
            public int LastSecRequestCount;
            public int LastSecRequestTime;
            public double LastSecRequestAvg;
        }

        public int GetIntervalToMonitorInSec()
        {
            return mIntervalToMonitorInSecs;
        }

        /// <summary>
        /// Compares calendar fields down to the second, ignoring fractions of a second and DateTime
        /// kind.
        /// </summary>
        static bool SameSecond(DateTime one, DateTime two)
        {
            return one.Year == two.Year &&
                one.Month == two.Month &&
                one.Day == two.Day &&
                one.Hour == two.Hour &&
                one.Minute == two.Minute &&
                one.Second == two.Second;
        }

        static int SecondsBetween(DateTime one, DateTime two)
        {
            // Whole-second boundaries crossed, so 10.9s to 11.1s counts as 1 column.
            return (int)(two.Ticks / TimeSpan.TicksPerSecond - one.Ticks / TimeSpan.TicksPerSecond);
        }

        readonly int mIntervalToMonitorInSecs;
        readonly Track mLastSecondCallsPerMethod;
        readonly Track mLastSecondCallsTimePerMethod;

        /// <summary>
        /// A matrix of operations by time columns, with mColumn as the column currently filled.
        /// Every public entry locks on the instance before touching the state.
        /// </summary>
        public class Track
        {
            public Track(
                int dimensions,
                int timeColumns,
                Func<DateTime, DateTime, bool> areSameTimeFunc,
                Func<DateTime, DateTime, int> unitsBetweenFunc)
            {
                mTrack = new int[dimensions, timeColumns];
                mTotals = new int[dimensions];
                mAreSameTimeFunc = areSameTimeFunc;
                mUnitsBetweenFunc = unitsBetweenFunc;
            }

            public void Operation(
                DateTime now,
                int operation,
                int amount)
            {
                lock (this)
                {
                    ChangeToDifferentTime(now);
                    mTrack[operation, mColumn] += amount;
                    mTotals[operation] += amount;
                }
            }

            /// <summary>
            /// Returns a copy, so later updates never change an array already handed out.
            /// </summary>
            internal int[] GetTotals(DateTime now)
            {
                lock (this)
                {
                    ChangeToDifferentTime(now);

                    int[] result = new int[mTotals.Length];
                    Array.Copy(mTotals, result, mTotals.Length);
                    return result;
                }
            }

            public int GetTotal(DateTime now)
            {
                lock (this)
                {
                    ChangeToDifferentTime(now);

                    int result = 0;
                    for (int i = 0; i < mTotals.Length; i++)
                    {
                        result += mTotals[i];
                    }
                    return result;
                }
            }

            /// <summary>
            /// With 5 columns, current column 4 and 2 seconds elapsed, the column wraps to 0 and
            /// the ring is marked full. Column 0's old values are subtracted from the totals and
            /// zeroed, then column 1's. A gap of more than 5 seconds clears everything instead. If
            /// time goes backwards the count is negative, so no column moves and only the reference
            /// time updates.
            /// </summary>
            void ChangeToDifferentTime(DateTime now)
            {
                if (mPrevTime == DateTime.MinValue)
                {
                    mPrevTime = now;
                    return;
                }

                if (mAreSameTimeFunc(mPrevTime, now))
                    return;

                int unitsBetween = mUnitsBetweenFunc(mPrevTime, now);
                mPrevTime = now;

                if (unitsBetween > mTrack.GetLength(1))
                {
                    // the elapsed time exceeds the tracked interval,
                    // so none of the recorded calls are valid anymore

                    mColumn = 0;
                    mbFull = false;
                    for (int i = 0; i < mTrack.GetLength(0); i++)
                    {
                        mTotals[i] = 0;
                        for (int j = 0; j < mTrack.GetLength(1); j++)
                            mTrack[i, j] = 0;
                    }
                    return;
                }

                // add the columns between the few secs that we admit
                for (int j = 0; j < unitsBetween; j++)
                {
                    mColumn++;
                    // if the column goes beyond the number of time columns
                    if (mColumn == mTrack.GetLength(1))
                    {
                        mbFull = true;
                        mColumn = 0;
                    }
                    // if the matrix is full already
                    if (mbFull)
                    {
                        //then it should subtract the accumulated values of the discarded column, to the total
                        for (int i = 0; i < mTrack.GetLength(0); i++)
                        {
                            // before reusing the oldest time column, remove its entries from the totals and put to zero the counter
                            mTotals[i] -= mTrack[i, mColumn];
                            if (mTotals[i] < 0)
                                mTotals[i] = 0;
                            mTrack[i, mColumn] = 0;
                        }
                    }
                }
            }

            /// <summary>
            /// MinValue means no time has been seen yet, so the first call only records its time.
            /// </summary>
            DateTime mPrevTime = DateTime.MinValue;

            int mColumn;

            int[,] mTrack; // first dimension is the operation, second is the column of the time
            int[] mTotals; // total per operation over the tracked interval

            bool mbFull = false; // once every time column has been used, the reused column is subtracted from the totals

            Func<DateTime, DateTime, bool> mAreSameTimeFunc;
            Func<DateTime, DateTime, int> mUnitsBetweenFunc;
        }
    }
}
