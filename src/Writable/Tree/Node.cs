using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.CM.Common;

namespace PlasticFs.Writable.Tree
{
    /// <summary>
    /// One file or directory of a mounted workspace. A node does not know its parent. Its children
    /// are indexed by name (ignoring case, as the volume does) under the node's own lock, its file
    /// data is guarded by that lock too, and its controlled info is an immutable object that is
    /// replaced as a whole.
    /// </summary>
    public partial class Node
    {
        internal Node(uint nodeId)
        {
            mNodeId = nodeId;
            mName = string.Empty;
        }

        internal static Node BuildPrivateNode(
            DateTime now, string name, FileAttributes attributes)
        {
            Node result = new Node(NodeId.Next());
            result.mName = name;
            result.InitPrivate(now, attributes);
            return result;
        }

        internal string Name { get { return mName; } }

        internal Controlled ControlledInfo { get { return mControlled; } }

        internal uint GetNodeId()
        {
            return mNodeId;
        }

        internal bool IsControlled()
        {
            return mControlled != null;
        }

        internal bool IsDirectory()
        {
            return (GetFileInfo().FileAttributes & (uint)FileAttributes.Directory) != 0;
        }

        internal bool IsReparsePoint()
        {
            return (GetFileInfo().FileAttributes & (uint)FileAttributes.ReparsePoint) != 0;
        }

        /// <summary>
        /// The time is local (DateTime.Now). The node's local info (its last write) is taken as the
        /// later of that time and the revision's time, and the size as the revision's.
        /// </summary>
        internal void InitControlled(
            DateTime now,
            FileAttributes attributes,
            long size,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            ClientXlink xlink,
            int fsProtection)
        {
            DateTime utcNow = now.ToUniversalTime();
            DateTime lastWriteUtc = revInfo.UtcTimeStamp > utcNow ? revInfo.UtcTimeStamp : utcNow;

            lock (mLock)
            {
                mFileInfo.FileAttributes = (uint)attributes;
                mFileInfo.CreationTime = utcNow.ToFileTimeUtc();
                mFileInfo.LastWriteTime = lastWriteUtc.ToFileTimeUtc();
                mFileInfo.FileSize = (ulong)size;
            }

            mControlled = new Controlled(
                repSpec, revInfo, xlink, fsProtection,
                new FileLocalInfo(lastWriteUtc, size, revInfo.Hash));
        }

        internal void InitPrivate(DateTime now, FileAttributes attributes)
        {
            long fileTime = now.ToUniversalTime().ToFileTimeUtc();

            lock (mLock)
            {
                mFileInfo.FileAttributes = (uint)attributes;
                mFileInfo.CreationTime = fileTime;
                mFileInfo.LastWriteTime = fileTime;
                mFileInfo.FileSize = 0;
            }

            mControlled = null;
        }

        internal void SetControlledInfo(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            ClientXlink xlink,
            int fsProtection,
            FileLocalInfo localInfo)
        {
            mControlled = new Controlled(repSpec, revInfo, xlink, fsProtection, localInfo);
        }

        /// <summary>
        /// The node keeps its name, children and file data, and becomes private.
        /// </summary>
        internal void CleanControlledInfo()
        {
            mControlled = null;
        }

        internal void Checkout(long branchId, SEID owner)
        {
            mControlled = Controlled.Checkout(mControlled, branchId, owner);
        }

        /// <summary>
        /// True for a controlled item that is not checked out: its content is the revision's, read
        /// from the shared cache.
        /// </summary>
        internal static bool IsControlledAndReadOnly(Controlled controlled)
        {
            return controlled != null && !controlled.IsCheckedOut;
        }

        internal FileInfo GetFileInfo()
        {
            lock (mLock)
            {
                return mFileInfo;
            }
        }

        internal DateTime GetLocalCreationTime()
        {
            return DateTime.FromFileTimeUtc(GetFileInfo().CreationTime).ToLocalTime();
        }

        internal DateTime GetUtcLastWriteTime()
        {
            return DateTime.FromFileTimeUtc(GetFileInfo().LastWriteTime);
        }

        internal void UpdateSize(long size)
        {
            lock (mLock)
            {
                mFileInfo.FileSize = (ulong)size;
            }
        }

        internal void UpdateWriteLocalInfo(DateTime utcLastWriteTime, long size)
        {
            lock (mLock)
            {
                mFileInfo.LastWriteTime = utcLastWriteTime.ToFileTimeUtc();
                mFileInfo.FileSize = (ulong)size;
            }
        }

        /// <summary>
        /// A child already under that name is replaced.
        /// </summary>
        internal Node CreateChild(string name)
        {
            Node child = new Node(NodeId.Next());
            AddChild(child, name);
            return child;
        }

        internal void AddChild(Node child, string name)
        {
            lock (mLock)
            {
                child.mName = name;

                if (mChildren == null)
                    mChildren = new Dictionary<string, Node>(PathHelper.GetPathComparer());

                mChildren[name] = child;
            }
        }

        /// <summary>
        /// Removes the child only if it is still the one under its name.
        /// </summary>
        internal void DeleteChild(Node child)
        {
            lock (mLock)
            {
                if (mChildren == null)
                    return;

                if (!mChildren.TryGetValue(child.mName, out Node current) ||
                    !ReferenceEquals(current, child))
                    return;

                mChildren.Remove(child.mName);
            }
        }

        internal Node GetChildByName(string name)
        {
            lock (mLock)
            {
                if (mChildren == null)
                    return null;

                mChildren.TryGetValue(name, out Node result);
                return result;
            }
        }

        internal int GetChildrenCount()
        {
            lock (mLock)
            {
                return mChildren == null ? 0 : mChildren.Count;
            }
        }

        /// <summary>
        /// Never null: a file or an empty directory gives an empty list.
        /// </summary>
        internal List<Node> GetChildrenCopy()
        {
            lock (mLock)
            {
                return mChildren == null ?
                    new List<Node>() : new List<Node>(mChildren.Values);
            }
        }

        internal List<Node> GetControlledChildren()
        {
            List<Node> result = new List<Node>();

            lock (mLock)
            {
                if (mChildren == null)
                    return result;

                foreach (Node child in mChildren.Values)
                {
                    if (child.IsControlled())
                        result.Add(child);
                }
            }

            return result;
        }

        internal int GetControlledChildrenCount()
        {
            int result = 0;

            lock (mLock)
            {
                if (mChildren == null)
                    return 0;

                foreach (Node child in mChildren.Values)
                {
                    if (child.IsControlled())
                        result++;
                }
            }

            return result;
        }

        /// <summary>
        /// Takes the children lock, waiting at most timeoutMs; GetChildrenUnsafe may only be called
        /// while it is held.
        /// </summary>
        internal void AcquireLockForGetChildrenUnsafe(int timeoutMs, ref bool bLockTaken)
        {
            Monitor.TryEnter(mLock, timeoutMs, ref bLockTaken);
        }

        internal void ReleaseLockForGetChildrenUnsafe(ref bool bLockTaken)
        {
            if (!bLockTaken)
                return;

            Monitor.Exit(mLock);
            bLockTaken = false;
        }

        internal ICollection<Node> GetChildrenUnsafe()
        {
            return mChildren == null ?
                (ICollection<Node>)EmptyChildren : mChildren.Values;
        }

        public override string ToString()
        {
            return mName + " (" + mNodeId + ")";
        }

        static readonly Node[] EmptyChildren = new Node[0];

        readonly object mLock = new object();
        readonly uint mNodeId;

        volatile string mName;
        volatile Controlled mControlled;
        FileInfo mFileInfo;
        Dictionary<string, Node> mChildren;

        /// <summary>
        /// What the volume reports of a node. Times are UTC file times.
        /// </summary>
        internal struct FileInfo
        {
            internal uint FileAttributes;
            internal ulong FileSize;
            internal long CreationTime;
            internal long LastWriteTime;
        }

        /// <summary>
        /// What a controlled node is in the repository. Immutable: a checkout builds a new one, so
        /// a reader always sees a consistent whole.
        /// </summary>
        internal sealed class Controlled
        {
            internal readonly RepositorySpec RepSpec;
            internal readonly RevisionInfo RevInfo;
            internal readonly ClientXlink Xlink;
            internal readonly int FsProtection;
            internal readonly FileLocalInfo LocalInfo;

            internal bool IsCheckedOut { get { return RevInfo.CheckedOut; } }

            internal Controlled(
                RepositorySpec repSpec,
                RevisionInfo revInfo,
                ClientXlink xlink,
                int fsProtection,
                FileLocalInfo localInfo)
            {
                RepSpec = repSpec;
                RevInfo = revInfo;
                Xlink = xlink;
                FsProtection = fsProtection;
                LocalInfo = localInfo;
            }

            /// <summary>
            /// The checked-out revision keeps the id of the revision it comes from and names it as
            /// its parent, where the shared cache keeps a checked-out revision's original content;
            /// it takes the checkout branch and owner.
            /// </summary>
            internal static Controlled Checkout(Controlled controlled, long branchId, SEID owner)
            {
                RevisionInfo revInfo = controlled.RevInfo;

                RevisionInfo checkedOut = new RevisionInfo
                {
                    Id = revInfo.Id,
                    ItemId = revInfo.ItemId,
                    ParentId = revInfo.Id,
                    BranchId = branchId,
                    Changeset = revInfo.Changeset,
                    RepId = revInfo.RepId,
                    Size = revInfo.Size,
                    Hash = revInfo.Hash,
                    Type = revInfo.Type,
                    Owner = owner,
                    UtcTimeStamp = revInfo.UtcTimeStamp,
                    CheckedOut = true
                };

                return new Controlled(
                    controlled.RepSpec, checkedOut, controlled.Xlink,
                    controlled.FsProtection, controlled.LocalInfo);
            }
        }
    }
}
