/*
 * Serves a read-only virtual file holding the workspace name and id, one per line. The first
 * read-access TrySetup writes that text to the node's local backing file under a per-instance lock
 * and records the length on the node. A flag then lets later setups succeed without rewriting, as
 * name and id are fixed at construction. OpenForReading opens the backing file read-only; the
 * write-side members do no work.
 */
namespace PlasticFs.Writable.Virtual
{
    internal class PlasticWorkspace : IVirtualFile
    {
        internal PlasticWorkspace(
            Tree.Node node,
            System.Guid wkId,
            string wkName,
            WorkspaceLocalFiles localFiles)
        {
            mWorkspaceId = wkId;
            mWorkspaceName = wkName;

            mNode = node;
            mLocalFiles = localFiles;
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return true;
        }

        bool IVirtualFile.TrySetup(System.Security.AccessControl.FileSystemRights fsRights)
        {
            // Non-read requests fail setup and never create the file.
            if (!GrantedAccess.IsReadAccess(fsRights))
                return false;

            bool bLockTaken = false;

            try
            {
                // Waits up to one minute; on timeout setup returns false instead of throwing.
                System.Threading.Monitor.TryEnter(mSyncLock, 60000, ref bLockTaken);

                if (!bLockTaken)
                    return false;

                // Checked under the lock so two concurrent first setups cannot both write the
                // file.
                if (mbInitialized)
                    return true;

                long len = WriteWorkspaceContent(
                    mLocalFiles.GetPathForFile(mNode.GetNodeId()),
                    mWorkspaceName,
                    mWorkspaceId);

                mNode.UpdateWriteLocalInfo(System.DateTime.UtcNow, len);

                // Set only after the file and node metadata are written, so a write that throws is
                // tried again on the next setup.
                mbInitialized = true;
                return true;
            }
            finally
            {
                if (bLockTaken)
                    System.Threading.Monitor.Exit(mSyncLock);
            }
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

        static long WriteWorkspaceContent(
            string path,
            string wkName,
            System.Guid wkId)
        {
            using (System.IO.FileStream fileStream = new System.IO.FileStream(
                path,
                System.IO.FileMode.Create,
                System.IO.FileAccess.Write))
            using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(fileStream))
            {
                streamWriter.WriteLine(wkName);
                // The Guid is written in its default string format.
                streamWriter.WriteLine(wkId);

                streamWriter.Flush();

                // Length is read after Flush so it counts all text; FileMode.Create started the
                // file empty.
                return fileStream.Length;
            }
        }

        readonly System.Guid mWorkspaceId;
        readonly string mWorkspaceName;

        readonly Tree.Node mNode;
        readonly WorkspaceLocalFiles mLocalFiles;
        bool mbInitialized;
        readonly object mSyncLock = new object();
    }
}
