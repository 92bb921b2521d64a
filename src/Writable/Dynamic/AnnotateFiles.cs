/*
 * Serves read-only virtual files whose paths end in "@annotate" or "@blame" next to a controlled
 * file in the tree. A create looks up the file without the suffix, builds a private node, writes
 * that revision's annotation table into the node's local file and caches it under both the
 * target's node id and the new node's id. Opens find the cached node by its own id. Every create
 * and close moves a reference count, and the last close drops the cache entry and deletes the
 * local content. Every access to mOpenFiles happens under mLockFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

using Codice.CM.Common;
using Codice.Client.Commands;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.Dynamic
{
    class AnnotateFiles
    {
        internal bool TryCreateFile(
            Node tree,
            string filePath,
            FileSystemRights fsRights,
            PlasticAPI api,
            WorkspaceLocalFiles localFiles,
            out Node createdNode)
        {
            createdNode = null;

            // Paths without an annotate-style suffix and requests without read access return false
            // without touching the cache.
            if (!SeemsAnnotateFilePath(filePath) ||
                !GrantedAccess.IsReadAccess(fsRights))
                return false;

            string filePathWithoutAnnotateSuffix = RemoveAnnotateSuffix(filePath);

            // For example, "src\a.cs@blame" resolves to "src\a.cs", which must exist and must not
            // be a directory.
            Node node = FindFileNode(tree, filePathWithoutAnnotateSuffix);

            if (node == null)
                return false;

            // if it already exists we just want to open it
            if (WalkTree.Find(tree, filePath) != null)
                return false;

            uint targetNodeId = node.GetNodeId();

            // The lookup, the content build and the Add happen under one lock, so concurrent
            // creates for the same target end up sharing one node.
            lock (mLockFiles)
            {
                // The entry is keyed by the target file, so "a.cs@annotate" and "a.cs@blame" reuse
                // the same node while either one is open.
                if (!mOpenFiles.TryGetValueByTarget(
                    targetNodeId, out RefcountedNode refCounter))
                {
                    string fileName = GetNameFromWinFspPath.Get(filePath);

                    Node fileNode = Node.BuildPrivateNode(
                        DateTime.Now,
                        fileName,
                        FileAttributes.ReadOnly);

                    refCounter = new RefcountedNode(fileNode);

                    // An uncontrolled target fails here, before anything is added to the cache, so
                    // the new node is simply dropped.
                    if (!UpdateAnnotateFileContent(fileNode,
                        node, api, localFiles))
                        return false;

                    mOpenFiles.Add(targetNodeId, fileNode.GetNodeId(),
                        refCounter);
                }
                // Every successful create takes one reference, including the one that built the
                // node.
                refCounter.RefAcquire();
                createdNode = refCounter.Node;
                return true;
            }
        }

        internal bool TryOpenFile(
            uint nodeId,
            WorkspaceLocalFiles localFiles,
            out FileStream fileStream)
        {
            RefcountedNode refCounter;

            lock (mLockFiles)
            {
                // Here nodeId is the annotate node's own id, not the id of the file it describes.
                if (!mOpenFiles.TryGetValue(nodeId, out refCounter))
                {
                    fileStream = null;
                    return false;
                }
            }

            // The stream is opened outside the lock and is read-only, because the content was
            // fully written at create time.
            fileStream = BuildFileStream.Build(
                localFiles.GetPathForFile(refCounter.Node.GetNodeId()),
                mode:FileMode.Open,
                access:FileAccess.Read);

            return fileStream != null;
        }

        internal bool CloseFile(
            Node node,
            FileStream stream,
            WorkspaceLocalFiles localFiles)
        {
            bool releaseFinished;

            lock (mLockFiles)
            {
                uint nodeId = node.GetNodeId();

                if (!mOpenFiles.TryGetValue(nodeId, out RefcountedNode refCounter))
                    return false;

                // When the last reference ends, the entry is removed under the lock, and the local
                // file is deleted only after the stream below is closed.
                releaseFinished = refCounter.RefRelease();

                if (releaseFinished)
                    mOpenFiles.Remove(nodeId);
            }

            if (stream != null)
                stream.Close();

            if (releaseFinished)
                localFiles.Delete(node.GetNodeId());

            return true;
        }

        internal bool IsFileOpen(uint nodeId)
        {
            lock (mLockFiles)
            {
                return mOpenFiles.IsOpen(nodeId);
            }
        }

        /// <summary>
        /// Checks the path shape and the target file, without consulting the open-file cache.
        /// </summary>
        internal static bool IsAnnotateFile(Node tree, string path)
        {
            return SeemsAnnotateFilePath(path) &&
                FindFileNode(tree, RemoveAnnotateSuffix(path)) != null;
        }

        static string RemoveAnnotateSuffix(string filePath)
        {
            // Whichever suffix occurs last wins; for "x@annotate@blame" the indices are 1 and 10,
            // giving "x@annotate". Callers check SeemsAnnotateFilePath first, so at least one
            // index is found.
            int annotateIndex = filePath.LastIndexOf(
                ANNOTATE_EXTENSION, StringComparison.OrdinalIgnoreCase);
            int blameIndex = filePath.LastIndexOf(
                BLAME_EXTENSION, StringComparison.OrdinalIgnoreCase);

            return filePath.Substring(0, Math.Max(annotateIndex, blameIndex));
        }

        static bool SeemsAnnotateFilePathExtension(string path, string extension)
        {
            // The length check keeps the index below in range; "dir\@blame" is rejected because
            // the character before the suffix is a separator.
            return path.EndsWith(extension, StringComparison.OrdinalIgnoreCase) &&
                path.Length > extension.Length &&
                // check the file matches exactly the ".annotate"/"@blame"
                // and it's not a folder name finished with that suffix
                path[path.Length - (extension.Length + 1)] != Path.DirectorySeparatorChar;
        }

        static bool SeemsAnnotateFilePath(string path)
        {
            return SeemsAnnotateFilePathExtension(path, ANNOTATE_EXTENSION) ||
                SeemsAnnotateFilePathExtension(path, BLAME_EXTENSION);
        }

        static Node FindFileNode(Node tree, string filePath)
        {
            Node node = WalkTree.Find(tree, filePath);

            if (node == null || node.IsDirectory())
                return null;

            return node;
        }

        static bool UpdateAnnotateFileContent(
            Node node,
            Node describedNode,
            PlasticAPI api,
            WorkspaceLocalFiles localFiles)
        {
            // Only controlled nodes carry the repository and revision needed to ask for an
            // annotation.
            Node.Controlled controlled = describedNode.ControlledInfo;

            if (controlled == null)
                return false;

            string filePath = localFiles.GetPathForFile(node.GetNodeId());

            List<AnnotatedLine> getFileAnnotate = api.GetFileAnnotate(controlled.RepSpec, controlled.RevInfo, null, null, null);

            long fileSize;

            using (FileStream stream = new FileStream(
                filePath, FileMode.Create, FileAccess.Write))
            {
                fileSize = WriteContent(
                    stream,
                    getFileAnnotate);
            }

            node.UpdateWriteLocalInfo(DateTime.UtcNow, fileSize);

            return true;
        }

        /// <summary>
        /// Folds each row into the running per-column maximum lengths, starting from zeros; for
        /// authors "ann" and "bo", that column ends at 3.
        /// </summary>
        static IEnumerable<int> CalculateColumnSizes<T>(
            IEnumerable<T> data,
            params Func<T, string>[] selectors)
        {
            return data.Aggregate(
                Enumerable.Repeat(0, selectors.Length),
                (IEnumerable<int> accum, T i) =>
                    selectors.Zip(accum, (func, accum) =>
                        Math.Max(func(i).Length, accum)).ToArray());
        }

        static long WriteContent(Stream stream, List<AnnotatedLine> annotations)
        {
            var data = annotations.Select(c => (
                c.Author,
                c.Id,
                c.Branch,
                c.Days,
                c.Code)).ToArray();

            // Widths are negated so the composite format left-aligns each column: width 3 becomes
            // "{0,-3}".
            var lengths = CalculateColumnSizes(data,
                d => d.Author,
                d => d.Id,
                d => d.Branch,
                d => d.Days
            ).Select(c => -c).Cast<object>().ToArray();

            using (var writer = new StreamWriter(stream))
            {
                foreach (var item in data)
                {
                    // With widths 3, 2, 4 and 1, this yields "{0,-3}  {1,-2}  {2,-4}
                    // {3,-1}\t{4}", and the code column is left unpadded.
                    var formatStr = String.Format("{{0,{0}}}  {{1,{1}}}  {{2,{2}}}  {{3,{3}}}\t{{4}}", lengths);
                    writer.Write(formatStr, item.Author, item.Id, item.Branch, item.Days, item.Code);
                }

                writer.Flush();

                // The stream was created empty, so after the flush its position equals the bytes
                // written. That value becomes the node's size.
                return stream.Position;
            }
        }

        const string BLAME_EXTENSION = "@blame";
        const string ANNOTATE_EXTENSION = "@annotate";

        readonly object mLockFiles = new object();
        readonly CacheOpenItems<RefcountedNode> mOpenFiles = new CacheOpenItems<RefcountedNode>();
    }
}
