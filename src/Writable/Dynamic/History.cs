/*
 * Exposes virtual "@hist" directories beside controlled files. Opening "a.txt@hist" creates a
 * private directory node. FillDirEntriesIfNeeded fills that node with one read-only entry per
 * revision, named like "a.txt#cs_12-owner.txt". Opening such an entry parses the changeset out of
 * its name, finds the matching revision and wraps it in a HistoryFile, whose content is fetched
 * through the file cache. Open directories and open files live in two refcounted maps, each under
 * its own lock. The expected order is TryCreate, then TryOpenFile, then CloseFile or CloseDir; a
 * close drops the entry when its last reference is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;

using Codice.Client.Commands;
using Codice.Client.BaseCommands;
using Codice.CM.Common;

namespace PlasticFs.Writable.Dynamic
{
    internal class History
    {
        internal bool TryCreate(
            Tree.Node tree,
            string path,
            FileSystemRights fsRights,
            PlasticAPI api,
            IShowNotification showNotification,
            out Tree.Node createdNode)
        {
            createdNode = null;

            string dirPath = path;

            // A path that ends in the extension is a directory request; any other path is treated
            // as a file inside one, so its parent is checked instead.
            bool isHistoryFilePath = !SeemsHistoryDirectoryPath(dirPath);

            if (isHistoryFilePath)
            {
                dirPath = GetParentWinFspPath.Get(path);

                // A history file is only created for a request that asks for read access.
                if (!SeemsHistoryDirectoryPath(dirPath) ||
                    !GrantedAccess.IsReadAccess(fsRights))
                    return false;
            }

            // Example: "\src\a.txt@hist" becomes "\src\a.txt", which must be a controlled,
            // non-directory node.
            string historyDirPath = RemoveHistExtension(dirPath);

            Tree.Node controlledNode = FindControlledFileNode(tree, historyDirPath);

            if (controlledNode == null)
                return false;

            // A real node that already exists at the requested path takes precedence, so no
            // virtual node is made.
            if (Tree.WalkTree.Find(tree, dirPath) != null)
                return false;

            uint controlledNodeId = controlledNode.GetNodeId();

            if (!isHistoryFilePath)
            {
                lock (mLockDirectories)
                {
                    // There is one directory node per controlled file, keyed by the file's id, so
                    // repeated opens share it and only raise its count.
                    if (!mOpenDirectories.TryGetValueByTarget(
                            controlledNodeId, out RefcountedNode refNode))
                    {
                        Tree.Node dirNode = Tree.Node.BuildPrivateNode(
                            DateTime.Now, GetNameFromWinFspPath.Get(dirPath), FileAttributes.Directory);

                        refNode = new RefcountedNode(dirNode);

                        // The entry is registered under both the target id and the new directory
                        // node's id, and CloseDir later looks it up by the latter.
                        mOpenDirectories.Add(controlledNodeId, dirNode.GetNodeId(), refNode);
                    }

                    refNode.RefAcquire();

                    createdNode = refNode.Node;
                    return true;
                }
            }

            lock (mLockFiles)
            {
                string historyFileName = GetNameFromWinFspPath.Get(path);

                // An already open entry with the same target and the same case-insensitive name is
                // reused rather than built again.
                foreach (HistoryFile file in mOpenFiles.Values)
                {
                    if (controlledNodeId != file.TargetId)
                        continue;

                    Tree.Node node = file.Node;

                    if (!string.Equals(node.Name, historyFileName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    file.RefAcquire();

                    createdNode = node;
                    return true;
                }

                // The item's history is fetched through the API every time a new history file
                // entry is created.
                ItemHistory itemHistory = RetrieveNodeHistory(controlledNode, api);

                if (itemHistory == null ||
                    itemHistory.Revisions.Count < 1)
                    return false;

                // Example: for controlled name "a.txt" (length 5) and file name
                // "a.txt#cs_12-owner.txt", parsing starts at index 9, the next '-' is at index 11,
                // and "12" is parsed.
                if (!TryParseChangesetIdFromFileName(
                     historyFileName,
                     controlledNode.Name.Length,
                     out long csId))
                {
                    return false;
                }

                if (!TryFindRevisionByChangesetId(
                        itemHistory,
                        csId,
                        out HistoryRevision historyRev))
                {
                    return false;
                }

                Tree.Node historyFileNode = Tree.Node.BuildPrivateNode(
                    historyRev.LocalTimeStamp, historyFileName, FileAttributes.ReadOnly);

                historyFileNode.UpdateSize(historyRev.Size);

                HistoryFile historyFile = new HistoryFile(
                    historyFileNode, controlledNode, historyRev, showNotification);

                // Keyed by the history node's own id, which TryOpenFile and CloseFile look up.
                mOpenFiles.Add(historyFileNode.GetNodeId(), historyFile);

                historyFile.RefAcquire();

                createdNode = historyFileNode;
                return true;
            }
        }

        internal bool IsOpen(uint nodeId)
        {
            return IsDirOpen(nodeId) ||
                   IsFileOpen(nodeId);
        }

        /// <summary>
        /// Returns true even when other references remain; it returns false only when the node is
        /// not tracked.
        /// </summary>
        internal bool CloseDir(Tree.Node node)
        {
            lock (mLockDirectories)
            {
                uint nodeId = node.GetNodeId();

                if (!mOpenDirectories.TryGetValue(
                        nodeId, out RefcountedNode refNode))
                    return false;

                if (refNode.RefRelease())
                    mOpenDirectories.Remove(nodeId);
            }
            return true;
        }

        /// <summary>
        /// The lock covers only the map lookup, so fetching the file from the cache and opening the
        /// stream happen outside it.
        /// </summary>
        internal bool TryOpenFile(
            uint nodeId,
            SharedCache.FileCache fileCache,
            SharedCache.FileCache.IFileDownloader fileDownloader,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordItemAccess,
            out FileStream fileStream)
        {
            HistoryFile refFile;

            lock (mLockFiles)
            {
                if (!mOpenFiles.TryGetValue(nodeId, out refFile))
                {
                    fileStream = null;
                    return false;
                }
            }

            string fileToProjectPath = refFile.GetFileFromCache(
                fileCache, fileDownloader,
                fsRequestStats, recordItemAccess);

            fileStream = BuildFileStream.Build(
                fileToProjectPath, FileMode.Open, FileAccess.Read);

            return fileStream != null;
        }

        bool IsDirOpen(uint nodeId)
        {
            lock (mLockDirectories)
            {
                return mOpenDirectories.IsOpen(nodeId);
            }
        }

        bool IsFileOpen(uint nodeId)
        {
            lock (mLockFiles)
            {
                return mOpenFiles.ContainsKey(nodeId);
            }
        }

        /// <summary>
        /// If the node is not tracked, it returns false and leaves the stream open; otherwise the
        /// stream is closed outside the lock.
        /// </summary>
        internal bool CloseFile(Tree.Node node, FileStream stream)
        {
            lock (mLockFiles)
            {
                uint nodeId = node.GetNodeId();

                if (!mOpenFiles.TryGetValue(nodeId, out HistoryFile refFile))
                    return false;

                if (refFile.RefRelease())
                    mOpenFiles.Remove(nodeId);
            }
            if (stream != null)
                stream.Close();
            return true;
        }

        /// <summary>
        /// Fills the directory only when it is tracked as open and still has no children, so later
        /// listings do not add duplicates. Each child takes its revision's timestamp and size.
        /// </summary>
        internal static bool FillDirEntriesIfNeeded(
            History historyDirectory,
            Tree.Node tree,
            Tree.Node historyDir,
            string dirPath,
            PlasticAPI api)
        {
            if (!historyDirectory.IsDirOpen(historyDir.GetNodeId()))
                return false;

            if (historyDir.GetChildrenCount() > 0)
                return false;

            string historyDirPath = RemoveHistExtension(dirPath);

            Tree.Node controlledNode = FindControlledFileNode(tree, historyDirPath);

            if (controlledNode == null)
                return false;

            ItemHistory itemHistory = RetrieveNodeHistory(controlledNode, api);

            if (itemHistory == null)
                return false;

            foreach (HistoryRevision rev in itemHistory.Revisions)
            {
                string historyRevFileName = ComposeHistoryFileName(
                    rev, controlledNode.Name);

                Tree.Node historyRevNode = historyDir.CreateChild(historyRevFileName);

                historyRevNode.InitPrivate(rev.LocalTimeStamp, FileAttributes.ReadOnly);
                historyRevNode.UpdateSize(rev.Size);
            }

            return true;
        }

        internal static bool IsHistoryDirectory(
            Tree.Node tree, string directoryPath)
        {
            return SeemsHistoryDirectoryPath(directoryPath) &&
                FindControlledFileNode(tree, RemoveHistExtension(directoryPath)) != null;
        }

        internal static bool IsHistoryFile(
            Tree.Node tree, string filePath)
        {
            string dirPath = GetParentWinFspPath.Get(filePath);
            return IsHistoryDirectory(tree, dirPath);
        }

        /// <summary>
        /// Fails when the name is too short, when no '-' follows the start index, or when the text
        /// between them is not a number.
        /// </summary>
        static bool TryParseChangesetIdFromFileName(
            string fileName, int startIndex, out long csId)
        {
            csId = 0L;

            // '#cs_' length = 4
            startIndex += "#cs_".Length;

            if (fileName.Length < startIndex)
                return false;

            int lastIndex = fileName.IndexOf('-', startIndex);

            if (lastIndex < 0)
                return false;

            return long.TryParse(fileName.Substring(
                startIndex, lastIndex - startIndex), out csId);
        }

        /// <summary>
        /// The first revision whose changeset equals csId is chosen.
        /// </summary>
        static bool TryFindRevisionByChangesetId(
            ItemHistory history, long csId, out HistoryRevision historyRev)
        {
            historyRev = null;

            foreach (HistoryRevision rev in history.Revisions)
            {
                if (csId != rev.ChangeSet)
                    continue;

                historyRev = rev;
                break;
            }

            return historyRev != null;
        }

        /// <summary>
        /// Returns null for nodes without controlled info, such as private files.
        /// </summary>
        static ItemHistory RetrieveNodeHistory(
            Tree.Node node, PlasticAPI api)
        {
            Tree.Node.Controlled controlledInfo = node.ControlledInfo;

            if (controlledInfo == null)
                return null;

            return api.GetFileHistory(
                controlledInfo.RepSpec, controlledInfo.RevInfo.ItemId);
        }

        static string ComposeHistoryFileName(HistoryRevision rev, string baseName)
        {
            return string.Format("{0}#cs_{1}-{2}{3}",
                baseName,
                rev.ChangeSet,
                rev.Owner.Data,
                Path.GetExtension(baseName));
        }

        /// <summary>
        /// Cuts at the last occurrence of the extension; Substring throws if the extension is
        /// absent, because LastIndexOf then returns -1.
        /// </summary>
        static string RemoveHistExtension(string dirPath)
        {
            return dirPath.Substring(
                0, dirPath.LastIndexOf(HISTORY_EXTENSION, StringComparison.OrdinalIgnoreCase));
        }

        static bool SeemsHistoryDirectoryPath(string directoryPath)
        {
            return directoryPath.EndsWith(HISTORY_EXTENSION, StringComparison.OrdinalIgnoreCase) &&
                   directoryPath.Length > HISTORY_EXTENSION.Length &&
                   directoryPath[directoryPath.Length - (HISTORY_EXTENSION.Length + 1)] != Path.DirectorySeparatorChar;
        }

        static Tree.Node FindControlledFileNode(Tree.Node tree, string filePath)
        {
            Tree.Node node = Tree.WalkTree.Find(tree, filePath);

            if (node == null)
                return null;

            if (node.IsDirectory())
                return null;

            if (!node.IsControlled())
                return null;

            return node;
        }

        /// <summary>
        /// The two locks are never held together, since IsOpen takes them one after the other.
        /// </summary>
        readonly object mLockDirectories = new object();
        readonly CacheOpenItems<RefcountedNode> mOpenDirectories =
            new CacheOpenItems<RefcountedNode>();

        readonly object mLockFiles = new object();
        readonly Dictionary<uint, HistoryFile> mOpenFiles =
            new Dictionary<uint, HistoryFile>();

        const string HISTORY_EXTENSION = "@hist";
    }
}
