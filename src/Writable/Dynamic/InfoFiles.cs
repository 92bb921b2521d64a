/*
 * Serves virtual read-only "@info" files beside any file, controlled or not. On the first create,
 * it sums the described node's cached and private sizes and writes them as two text lines into a
 * workspace-local file keyed by the info node's id. The node is then tracked with a reference
 * count under both the described file's id and its own id. Opens read that local file, and the
 * last close deletes it. GetSizeForInfoFile computes the same content length in memory without
 * writing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;

using Codice.Client.Common;

namespace PlasticFs.Writable.Dynamic
{
    internal class InfoFiles
    {
        internal bool TryCreateFile(
            Tree.Node tree, string filePath,
            FileSystemRights fsRights,
            SharedCache.FileCache fileCache,
            WorkspaceLocalFiles localFiles,
            out Tree.Node createdNode)
        {
            createdNode = null;

            if (!SeemsInfoFilePath(filePath))
                return false;

            if (!GrantedAccess.IsReadAccess(fsRights))
                return false;

            string targetFilePath = RemoveInfoSuffix(filePath);

            Tree.Node describedFile = FindFileNode(tree, targetFilePath);

            if (describedFile == null)
                return false;

            // A real node that already exists at the requested path takes precedence over the
            // virtual one.
            if (Tree.WalkTree.Find(tree, filePath) != null)
                return false;

            uint describedFileId = describedFile.GetNodeId();

            lock (mLockFiles)
            {
                // Content is written only when the first open creates the entry; later opens share
                // it, and the sizes are not refreshed while it stays open.
                if (!mOpenFiles.TryGetValueByTarget(
                        describedFileId, out RefcountedNode infoFile))
                {
                    string infoFileName = GetNameFromWinFspPath.Get(filePath);

                    Tree.Node infoFileNode = Tree.Node.BuildPrivateNode(
                        DateTime.Now, infoFileName, FileAttributes.ReadOnly);

                    infoFile = new RefcountedNode(infoFileNode);

                    // The content is written before the entry is added, so an exception while
                    // writing leaves nothing registered.
                    UpdateInfoFileContent(infoFileNode, describedFile, fileCache, localFiles);

                    mOpenFiles.Add(describedFileId, infoFileNode.GetNodeId(), infoFile);
                }

                infoFile.RefAcquire();

                createdNode = infoFile.Node;
                return true;
            }
        }

        internal bool TryOpenFile(
            uint nodeId,
            WorkspaceLocalFiles localFiles,
            out FileStream fileStream)
        {
            RefcountedNode refFile;

            lock (mLockFiles)
            {
                if (!mOpenFiles.TryGetValue(nodeId, out refFile))
                {
                    fileStream = null;
                    return false;
                }
            }

            // The node id yields the same local path that UpdateInfoFileContent wrote to.
            string fileToProjectPath = localFiles.GetPathForFile(refFile.Node.GetNodeId());

            fileStream = BuildFileStream.Build(
                fileToProjectPath, FileMode.Open, FileAccess.Read);

            return fileStream != null;
        }

        internal bool IsFileOpen(uint nodeId)
        {
            lock (mLockFiles)
            {
                return mOpenFiles.IsOpen(nodeId);
            }
        }

        /// <summary>
        /// Only the last release removes the entry and deletes the local file. The deletion happens
        /// after the stream is closed and outside the lock.
        /// </summary>
        internal bool CloseFile(Tree.Node node, FileStream stream, WorkspaceLocalFiles localFiles)
        {
            bool bMustRemoveFileOnClose = false;
            lock (mLockFiles)
            {
                uint nodeId = node.GetNodeId();

                if (!mOpenFiles.TryGetValue(nodeId, out RefcountedNode refFile))
                    return false;

                bMustRemoveFileOnClose = refFile.RefRelease();

                if (bMustRemoveFileOnClose)
                    mOpenFiles.Remove(nodeId);
            }
            if (stream != null)
                stream.Close();

            if (bMustRemoveFileOnClose)
                localFiles.Delete(node.GetNodeId());

            return true;
        }

        /// <summary>
        /// Measures the content length by writing the same two lines into a MemoryStream, so the
        /// size matches what a fresh info file would hold at this moment.
        /// </summary>
        internal static long GetSizeForInfoFile(
            Tree.Node targetNode,
            SharedCache.FileCache fileCache)
        {
            Tree.WalkTree.TreeSizes treeSizes = new Tree.WalkTree.TreeSizes();

            Tree.WalkTree.TreeSizes.AddNodeSize(
                targetNode,
                fileCache,
                ref treeSizes);

            long infoFileSize;
            using (MemoryStream stream = new MemoryStream())
            {
                infoFileSize = WriteContent(
                    stream,
                    treeSizes.TotalCachedSize,
                    (long)treeSizes.TotalPrivateSize);
            }

            return infoFileSize;
        }

        /// <summary>
        /// fileName is a bare name looked up among the parent's direct children; example:
        /// "a.txt@info" looks up the child "a.txt". Unlike IsInfoFile, a directory child also
        /// matches.
        /// </summary>
        internal static bool IsInfoFileFromParentAndFileName(
            string fileName,
            Tree.Node parent,
            out Tree.Node targetNode)
        {
            if (!SeemsInfoFilePath(fileName))
            {
                targetNode = null;
                return false;
            }

            string targetFilePath = RemoveInfoSuffix(fileName);

            targetNode = parent.GetChildByName(targetFilePath);
            return (targetNode != null);
        }

        internal static bool IsInfoFile(
            Tree.Node tree, string path)
        {
            return SeemsInfoFilePath(path) &&
                FindFileNode(tree, RemoveInfoSuffix(path)) != null;
        }

        static string RemoveInfoSuffix(string filePath)
        {
            return filePath.Substring(
                0, filePath.LastIndexOf(INFO_EXTENSION, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The same rule as for history paths: the suffix must be present and must follow a
        /// character that is not a directory separator.
        /// </summary>
        static bool SeemsInfoFilePath(string path)
        {
            return path.EndsWith(INFO_EXTENSION, StringComparison.OrdinalIgnoreCase) &&
                   path.Length > INFO_EXTENSION.Length &&
                   path[path.Length - (INFO_EXTENSION.Length + 1)] != Path.DirectorySeparatorChar;
        }

        static Tree.Node FindFileNode(Tree.Node tree, string filePath)
        {
            Tree.Node node = Tree.WalkTree.Find(tree, filePath);

            if (node == null)
                return null;

            if (node.IsDirectory())
                return null;

            return node;
        }

        static void UpdateInfoFileContent(
            Tree.Node node,
            Tree.Node describedNode,
            SharedCache.FileCache fileCache,
            WorkspaceLocalFiles localFiles)
        {
            Tree.WalkTree.TreeSizes treeSizes = new Tree.WalkTree.TreeSizes();

            Tree.WalkTree.TreeSizes.AddNodeSize(
                describedNode,
                fileCache,
                ref treeSizes);

            long cachedSize = treeSizes.TotalCachedSize;
            long privateSize = (long)treeSizes.TotalPrivateSize;

            long infoFileSize;
            using (FileStream stream = new FileStream(
                localFiles.GetPathForFile(node.GetNodeId()), FileMode.Create, FileAccess.Write))
            {
                infoFileSize = WriteContent(
                    stream,
                    cachedSize,
                    privateSize);
            }

            // Records the UTC write time and the written length, so the node reports the real
            // content size.
            node.UpdateWriteLocalInfo(DateTime.UtcNow, infoFileSize);
        }

        /// <summary>
        /// Returns the position after the flush, which is the byte count, because both callers pass
        /// a stream that starts at position 0. Disposing the writer also closes the underlying
        /// stream.
        /// </summary>
        static long WriteContent(
            Stream stream,
            long cacheSize,
            long privateSize)
        {
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.WriteLine("private: {0} ({1})",
                    privateSize, SizeConverter.ConvertToSizeString(privateSize));

                writer.WriteLine("cached: {0} ({1})",
                    cacheSize, SizeConverter.ConvertToSizeString(cacheSize));

                writer.Flush();

                return stream.Position;
            }
        }

        readonly object mLockFiles = new object();
        readonly CacheOpenItems<RefcountedNode> mOpenFiles =
            new CacheOpenItems<RefcountedNode>();

        const string INFO_EXTENSION = "@info";
    }
}
