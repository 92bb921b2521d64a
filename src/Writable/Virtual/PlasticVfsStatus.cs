/*
 * Produces a read-only virtual status file reporting estimated tree, cached and private sizes.
 * Each successful read-access TrySetup takes the instance lock for up to one minute and walks the
 * tree from the root node through WalkTree.GetTotalSizes, using the virtual files and the shared
 * file cache. It then writes a fixed explanatory header and three formatted size lines to the
 * node's local backing file and records the new length on the node. Readers open that backing file
 * read-only; the writing, reset and change-notification members do no work.
 */
using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.Virtual
{
    internal class PlasticVfsStatus : IVirtualFile
    {
        internal PlasticVfsStatus(
             Tree.Node node,
             Tree.Node rootNode,
             VirtualFiles virtualFiles,
             SharedCache.FileCache fileCache,
             WorkspaceLocalFiles localFiles)
        {
            mNode = node;
            mRootNode = rootNode;
            mVirtualFiles = virtualFiles;
            mFileCache = fileCache;
            mLocalFiles = localFiles;
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return true;
        }

        void IVirtualFile.ContentChanged()
        {
            // This should never be called, because the node is readonly
        }

        System.IO.FileStream IVirtualFile.OpenForReading()
        {
            return BuildFileStream.Build(
                mLocalFiles.GetPathForFile(mNode.GetNodeId()),
                 System.IO.FileMode.Open, System.IO.FileAccess.Read);
        }

        System.IO.FileStream IVirtualFile.OpenForWriting()
        {
            // This should never be called, because the node is readonly
            return null;
        }

        System.IO.FileStream IVirtualFile.OpenForReset()
        {
            // This should never be called, because the node is readonly
            return null;
        }

        void IVirtualFile.CloseFile(System.IO.FileStream fileStream)
        {
            fileStream.Close();
        }

        bool IVirtualFile.TrySetup(System.Security.AccessControl.FileSystemRights fsRights)
        {
            // Only read access triggers generation; any other request makes setup fail.
            if (!GrantedAccess.IsReadAccess(fsRights))
                return false;

            bool bLockTaken = false;

            try
            {
                // Serializes regeneration: a concurrent setup waits up to 60000 ms and then gives
                // up with false rather than writing the same file at the same time.
                System.Threading.Monitor.TryEnter(mSyncLock, 60000, ref bLockTaken);

                if (!bLockTaken)
                    return false;

                // Content is recomputed on every successful setup, so each open sees sizes as of
                // that moment, at the cost of a full tree walk.
                UpdateFileContent();

                return true;
            }
            finally
            {
                if (bLockTaken)
                    System.Threading.Monitor.Exit(mSyncLock);
            }
        }

        void UpdateFileContent()
        {
            string contentPath = mLocalFiles.GetPathForFile(mNode.GetNodeId());

            // The walk starts from mRootNode, not from this file's own node, so the totals cover
            // the entire tree.
            WalkTree.TreeSizes totalSizes = WalkTree.GetTotalSizes(
                mRootNode, mVirtualFiles, mFileCache);

            long len = WriteTreeSizesContent(
                contentPath,
                totalSizes);

            // Stores the UTC write time and length so the node's reported size matches the text
            // just written.
            mNode.UpdateWriteLocalInfo(System.DateTime.UtcNow, len);
        }

        static long WriteTreeSizesContent(
            string contentPath,
            WalkTree.TreeSizes totalSizes)
        {
            using (var fileStream = new System.IO.FileStream(
                contentPath,
                System.IO.FileMode.Create,
                System.IO.FileAccess.Write))
            using (var streamWriter = new System.IO.StreamWriter(fileStream))
            {
                // SIZE_HEADER already ends with a newline, so WriteLine leaves a blank line
                // between the header and the size lines.
                streamWriter.WriteLine(SIZE_HEADER);

                // Each total is turned into a readable size string by SizeConverter before being
                // written.
                streamWriter.WriteLine("Tree size: {0}",
                    Codice.Client.Common.SizeConverter.ConvertToSizeString(
                        totalSizes.TotalTreeSize));
                streamWriter.WriteLine("Cached size: {0}",
                    Codice.Client.Common.SizeConverter.ConvertToSizeString(
                        totalSizes.TotalCachedSize));
                streamWriter.WriteLine("Private size: {0}",
                    Codice.Client.Common.SizeConverter.ConvertToSizeString(
                        totalSizes.TotalPrivateSize));

                // Flush so Position includes all buffered text; FileMode.Create truncated the
                // file, so Position equals its length.
                streamWriter.Flush();

                return fileStream.Position;
            }
        }

        /// <summary>
        /// Built once for the type; {0} is replaced by the platform newline, so every header line
        /// ends with the native line terminator.
        /// </summary>
        static readonly string SIZE_HEADER = string.Format(
            "# These sizes are estimates. They might show a larger usage than what is{0}" +
            "# actually being used. That depends on the number of plasticfs.exe{0}" +
            "# instances feeding from the same cache.{0}" +
            "#{0}" +
            "# Tree size:          The size of the tree as it is in the loaded cset. This{0}" +
            "#                     does NOT use disk storage, it's purely virtual.{0}" +
            "# Cached size:        The size of the cached revisions. This data uses disk{0}" +
            "#                     storage, and it's shared across workspaces.{0}" +
            "# Private size:       The size of both private files and modified items in the{0}" +
            "#                     workspace. This data uses disk storage, and it's unique{0}" +
            "#                     to this workspace.{0}",
            System.Environment.NewLine);

        readonly Tree.Node mNode;
        readonly Tree.Node mRootNode;
        readonly VirtualFiles mVirtualFiles;
        readonly SharedCache.FileCache mFileCache;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly object mSyncLock = new object();
    }
}
