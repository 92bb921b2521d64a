/*
 * Keeps a short-lived record of file and folder moves whose names match a save-by-rename sequence,
 * so a later step can find where a source path went. Each move is a Candidate object that two
 * path-keyed dictionaries share, one keyed by source and one by destination, so it can be found
 * and removed from either side. RegisterMove creates candidates, repoints them, or clears the
 * destination when a move is reversed. Lookups refresh a candidate's last-access time. A timer
 * started when a candidate is created drops it once it has gone unaccessed for the timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Codice.Client.Common;

namespace PlasticFs.Writable
{
    internal class SpecialEditMovedCandidates
    {
        internal bool TryGetDestinationFromLastSource(string source, out string destination)
        {
            Candidate candidate;
            if (!mDestinationBySource.TryGetValue(source, out candidate))
            {
                destination = null;
                return false;
            }

            candidate.UpdateLastAccess();
            destination = candidate.Destination;
            // After a reversed move, RegisterMove sets Destination to null but keeps the source
            // entry, so the candidate is found here and false is still returned.
            return destination != null;
        }

        internal void TryDeleteByDestination(string destination)
        {
            Candidate candidate;
            if (!mSourceByDestination.TryRemove(destination, out candidate))
                return;

            // The destination key is already gone, so RemoveCandidate only has to drop the source
            // entry; its TryRemove of the destination then does nothing.
            RemoveCandidate(candidate, mSourceByDestination, mDestinationBySource);
        }

        internal void TryDeleteBySource(string source)
        {
            Candidate candidate;
            if (!mDestinationBySource.TryRemove(source, out candidate))
                return;

            // RemoveCandidate also drops the candidate's current destination key, if it still has
            // one.
            RemoveCandidate(candidate, mSourceByDestination, mDestinationBySource);
        }

        internal bool TryGetElapsedTimeSinceLastEditTryBySourcePath(
            string source,
            out TimeSpan elapsed)
        {
            Candidate candidate;
            if (!mDestinationBySource.TryGetValue(source, out candidate))
            {
                elapsed = TimeSpan.Zero;
                return false;
            }

            candidate.UpdateLastAccess();
            // If no edit try was ever recorded, the stored ticks are 0 and the result is the whole
            // span since DateTime.MinValue.
            elapsed = candidate.GetElapsedTimeSinceLastEditTry();
            return true;
        }

        internal void UpdateLastEditTryTrimeBySourcePath(
            string source,
            DateTime editTryTime)
        {
            Candidate candidate;
            if (!mDestinationBySource.TryGetValue(source, out candidate))
                return;

            candidate.UpdateLastAccess();

            // UpdateLastEditTry ignores times that are not later than the stored one, so calls
            // arriving out of order cannot move it backwards; the elapsed time is measured against
            // DateTime.UtcNow, so the time passed in must be UTC to compare.
            candidate.UpdateLastEditTry(editTryTime);
        }

        internal void RegisterMove(
            string srcPath,
            string dstPath,
            string srcName,
            string dstName)
        {
            // Names that are not a recognised save sequence matter only when they reverse an
            // earlier move, e.g. an earlier A to B followed now by B to A.
            if (!SpecialEditNames.IsValidSourceAndDestination(srcName, dstName))
            {
                if (!IsUndoingAPreviousMove(srcPath, dstPath, mSourceByDestination, out Candidate previousMove))
                    return;

                previousMove.UpdateLastAccess();
                RemoveCandaditeByDestination(previousMove, mSourceByDestination);
                // The source entry and the candidate remain with a null destination, so
                // TryGetDestinationFromLastSource answers false until the timer or a delete
                // removes them.
                previousMove.Destination = null;
                return;
            }

            Candidate candidate = new Candidate(srcPath, dstPath);

            // TryAdd succeeds only when no candidate exists for this source; the destination map
            // is then written unconditionally, replacing any candidate that already used this
            // destination path.
            if (mDestinationBySource.TryAdd(srcPath, candidate))
            {
                mSourceByDestination[dstPath] = candidate;

                // Only newly stored candidates start the expiry timer; a repointed candidate keeps
                // the timer it already has.
                RemoveCandidateWhenOld(candidate, mSourceByDestination, mDestinationBySource);
                return;
            }

            // restore previous move. This block will be executed from time-to-time when
            // autodesk changes first folder A to B, and then to C.
            if (!mDestinationBySource.TryGetValue(srcPath, out Candidate prevCandidate))
            {
                // Reached when the candidate for this source was removed between the failed TryAdd
                // and this lookup, so the new candidate is stored as if it had been added first.
                mDestinationBySource[srcPath] = candidate;
                mSourceByDestination[dstPath] = candidate;

                RemoveCandidateWhenOld(candidate, mSourceByDestination, mDestinationBySource);
                return;
            }

            // The source already has a candidate, so it is repointed to the new destination. The
            // old destination key is dropped from mSourceByDestination first.
            prevCandidate.UpdateLastAccess();
            RemoveCandaditeByDestination(prevCandidate, mSourceByDestination);
            prevCandidate.Destination = dstPath;
            // Example: after A to B and then A to C, source A maps to the same candidate with
            // Destination C, and B is no longer a destination key.
            mSourceByDestination[dstPath] = prevCandidate;
        }

        static bool IsUndoingAPreviousMove(
            string source,
            string destination,
            ConcurrentDictionary<string, Candidate> sourceByDestination,
            out Candidate previousMove)
        {
            // The source of the reversing move is looked up as a destination; the earlier
            // candidate's source must then equal this move's destination under the path comparer.
            if (!sourceByDestination.TryGetValue(source, out previousMove))
                return false;

            return PathHelper.GetPathComparer().Equals(previousMove.Source, destination);
        }

        static void RemoveCandidateWhenOld(
            Candidate candidate,
            ConcurrentDictionary<string, Candidate> sourceByDestination,
            ConcurrentDictionary<string, Candidate> destinationBySource)
        {
            // Checks every 100 seconds and removes the candidate only if it went untouched for
            // the whole period. Any access in between keeps it alive for another full period.
            Task.Delay(mCandidateMillisecondsTimeout).ContinueWith((t) =>
            {
                if (candidate.GetElapsedTimeSinceLastAccess().TotalMilliseconds >= mCandidateMillisecondsTimeout)
                {
                    RemoveCandidate(candidate, sourceByDestination, destinationBySource);
                    return;
                }

                // Each recheck waits a further full timeout, so a candidate touched just after the
                // start of a period can live for nearly 200 seconds.
                RemoveCandidateWhenOld(candidate, sourceByDestination, destinationBySource);
            });
        }

        static void RemoveCandidate(
            Candidate candidate,
            ConcurrentDictionary<string, Candidate> sourceByDestination,
            ConcurrentDictionary<string, Candidate> destinationBySource)
        {
            // The candidate removes its own source key and its current destination key, so this
            // works whichever map the caller started from.
            destinationBySource.TryRemove(candidate.Source, out _);
            RemoveCandaditeByDestination(candidate, sourceByDestination);
        }

        static void RemoveCandaditeByDestination(
            Candidate candidate,
            ConcurrentDictionary<string, Candidate> sourceByDestination)
        {
            string destination = candidate.Destination;

            // A null destination means an undone move has already dropped the destination key.
            if (destination == null)
                return;

            sourceByDestination.TryRemove(destination, out _);
        }

        /// <summary>
        /// Both maps use the path comparer from PathHelper, the same one IsUndoingAPreviousMove
        /// uses to compare sources.
        /// </summary>
        private readonly ConcurrentDictionary<string, Candidate> mSourceByDestination = 
            new ConcurrentDictionary<string, Candidate>(PathHelper.GetPathComparer());

        private readonly ConcurrentDictionary<string, Candidate> mDestinationBySource = 
            new ConcurrentDictionary<string, Candidate>(PathHelper.GetPathComparer());

        /// <summary>
        /// 100000 ms is 100 seconds, the inactivity period after which a candidate is dropped.
        /// </summary>
        const int mCandidateMillisecondsTimeout = 100000;

        private class Candidate
        {
            internal readonly string Source;
            /// <summary>
            /// RegisterMove rewrites this while lookups and timer callbacks read it on other
            /// threads, so it is declared volatile.
            /// </summary>
            internal volatile string Destination;

            internal Candidate(string src, string dst)
            {
                Source = src;
                Destination = dst;
                mLastAccessTicks = DateTime.UtcNow.Ticks;
            }

            internal void UpdateLastAccess()
            {
                // Ticks are held in a long and written through Interlocked, so timer threads read
                // a whole value.
                Interlocked.Exchange(ref mLastAccessTicks, DateTime.UtcNow.Ticks);
            }

            internal void UpdateLastEditTry(DateTime editTryTime)
            {
                long lastEditTryTicks = Interlocked.Read(ref mLastEditTryTicks);
                long editTryTicks = editTryTime.Ticks;

                if (lastEditTryTicks >= editTryTicks)
                    return;

                // If another thread changed the stored value after it was read, the exchange
                // leaves that newer value in place.
                Interlocked.CompareExchange(ref mLastEditTryTicks, editTryTicks, lastEditTryTicks);
            }

            internal TimeSpan GetElapsedTimeSinceLastAccess()
            {
                return new TimeSpan(
                    DateTime.UtcNow.Ticks - Interlocked.Read(ref mLastAccessTicks));
            }

            internal TimeSpan GetElapsedTimeSinceLastEditTry()
            {
                return new TimeSpan(
                    DateTime.UtcNow.Ticks - Interlocked.Read(ref mLastEditTryTicks));
            }

            /// <summary>
            /// UTC ticks; mLastEditTryTicks stays 0 until the first UpdateLastEditTry.
            /// </summary>
            long mLastAccessTicks;
            long mLastEditTryTicks;
        }
    }
}
