/*
 * Collects item read accesses in collections that each belong to one repository spec and id, so a
 * consumer can take them in batches. RecordAccess appends to the current collection.
 * ChangeRepository starts a new current collection for the new repository and keeps the older
 * ones. DrainRecords hands over every collection gathered so far and starts again with one empty
 * collection for the current repository. All mutable state is guarded by one lock, so these calls
 * never interleave.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

namespace PlasticFs.Writable
{
    public class RecordItemAccess
    {
        public RepositorySpec RepositorySpec
        {
            get { return mRepSpec; }
        }

        public RepId RepId
        {
            get { return mRepId; }
        }

        /// <summary>
        /// Starts with one empty collection, so RecordAccess always has a current collection to add
        /// to.
        /// </summary>
        internal RecordItemAccess(RepositorySpec repSpec, RepId repId)
        {
            mRepSpec = repSpec;
            mRepId = repId;  
            mCurrentCollection = new ItemAccessCollection(mRepSpec, mRepId);
            mCollections = new List<ItemAccessCollection>();
            mCollections.Add(mCurrentCollection);
        }

        internal void ChangeRepository(RepositorySpec newRepSpec, RepId newRepId)
        {
            lock (mSyncLock)
            {
                mRepSpec = newRepSpec;
                mRepId = newRepId;
                mCurrentCollection = new ItemAccessCollection(mRepSpec, mRepId);
                mCollections.Add(mCurrentCollection);
            }
        }

        internal void RecordAccess(string server, RevisionInfo revInfo, DateTime utcAccessTime)
        {
            // A null revision records nothing and leaves the last access time unchanged.
            if (revInfo == null)
                return;

            lock (mSyncLock)
            {
                // The stored time is whichever time the caller passed most recently, not the
                // largest time seen and not the clock.
                mLastRecordAccess = utcAccessTime;
                ItemAccess access = new ItemAccess(server, revInfo.RepId, revInfo.ItemId, utcAccessTime);
                mCurrentCollection.Add(access);
            }
        }

        internal DateTime GetLastRecordAccess()
        {
            lock (mSyncLock)
            {
                return mLastRecordAccess;
            }
        }

        /// <summary>
        /// Swaps in a new list under the lock, so the returned collections are no longer added to
        /// by this object. Example: a construction followed by one ChangeRepository makes the drain
        /// return two collections, old then new, and leaves one empty collection behind.
        /// </summary>
        internal List<ItemAccessCollection> DrainRecords()
        {
            lock (mSyncLock)
            {
                List<ItemAccessCollection> wkArray = mCollections;
                mCollections = new List<ItemAccessCollection>();
                mCurrentCollection = new ItemAccessCollection(mRepSpec, mRepId);
                mCollections.Add(mCurrentCollection);

                return wkArray;
            }
        }

        internal class ItemAccessCollection
        {
            public RepositorySpec RepositorySpec
            {
                get { return mRepSpec; }
            }

            public RepId RepId
            {
                get { return mRepId; }
            }

            internal ItemAccessCollection(RepositorySpec repSpec, RepId repId)
            {
                mRepSpec = repSpec;
                mRepId = repId;
                mAccesses = new List<ItemAccess>();
            }

            internal void Add(ItemAccess itemAccess)
            {
                mAccesses.Add(itemAccess);
            }

            /// <summary>
            /// Returns the live list rather than a copy. It is stable only once the collection has
            /// been drained.
            /// </summary>
            internal List<ItemAccess> GetItemAccessRecords()
            {
                return mAccesses;
            }

            readonly RepositorySpec mRepSpec;
            readonly RepId mRepId;
            readonly List<ItemAccess> mAccesses;
        }

        public class ItemAccess
        {
            internal RepId RepId
            {
                get { return mRepId; }
            }

            internal long ItemId
            {
                get { return mItemId; }
            }

            internal DateTime AccessTime
            {
                get { return mReadAccessTime; }
            }

            internal string Server
            {
                get { return mServer; }
            }

            internal ItemAccess(string server, RepId repId, long itemId, DateTime readAccessTime)
            {
                mServer = server;
                mRepId = repId;
                mItemId = itemId;
                mReadAccessTime = readAccessTime;
            }

            readonly string mServer;
            readonly RepId mRepId;
            readonly long mItemId;
            readonly DateTime mReadAccessTime;
        }

        readonly object mSyncLock = new object();

        DateTime mLastRecordAccess;

        RepositorySpec mRepSpec;
        RepId mRepId;

        ItemAccessCollection mCurrentCollection;
        List<ItemAccessCollection> mCollections;
    }
}
