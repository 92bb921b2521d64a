using System.Threading;

using Codice.Client.Commands.Tree;

namespace PlasticFs.Writable.Tree
{
    /// <summary>
    /// The loaded workspace: its tree, the changeset and selector it was loaded from, and the tree
    /// of pending changes. Readers and writers of the tree take ReaderWriterLock; the version
    /// counts changes so the content is saved only when it moved on.
    /// </summary>
    internal class WorkspaceContent
    {
        internal readonly ReaderWriterLockSlim ReaderWriterLock =
            new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        internal WorkspaceContent(Node tree, long changesetId, string selector)
        {
            mTree = tree;
            mChangesetId = changesetId;
            mSelector = selector;
        }

        internal Node GetTree()
        {
            return mTree;
        }

        internal long GetChangesetId()
        {
            return Interlocked.Read(ref mChangesetId);
        }

        internal string GetSelector()
        {
            return mSelector;
        }

        internal void SetSelector(string selector)
        {
            mSelector = selector;
        }

        /// <summary>
        /// Replaces the tree after a selector change. The changes tree is kept.
        /// </summary>
        internal void Update(Node tree, long changesetId, string selector)
        {
            mTree = tree;
            Interlocked.Exchange(ref mChangesetId, changesetId);
            mSelector = selector;
        }

        internal bool HasChangesTree()
        {
            return mChangesTree != null;
        }

        /// <summary>
        /// Null when nothing changed.
        /// </summary>
        internal TreeChangedNode GetChangesTree()
        {
            return mChangesTree;
        }

        internal void InitializeChangesTree(TreeChangedNode changesTree)
        {
            mChangesTree = changesTree;
        }

        internal int GetVersion()
        {
            return Volatile.Read(ref mVersion);
        }

        internal void IncreaseVersion()
        {
            Interlocked.Increment(ref mVersion);
        }

        volatile Node mTree;
        volatile string mSelector;
        volatile TreeChangedNode mChangesTree;
        long mChangesetId;
        int mVersion;
    }
}
