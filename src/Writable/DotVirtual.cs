/*
 * Creates and removes a hidden, read-only private node whose content is a small JSON object with a
 * port and an optional debug print level, stored through the workspace local files. Build writes
 * the content before returning so the node can record its size. Delete removes both the local file
 * entry and the file on disk.
 */
using System;
using System.IO;
using System.Text;
using Codice.CM.Common;
using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable
{
    class DotVirtual
    {
        internal Node Node { get { return mNode; } }

        internal static DotVirtual Build(
            int port,
            int unityDebugPrintLevel,
            WorkspaceLocalFiles localFiles)
        {
            Node node = Node.BuildPrivateNode(
                DateTime.Now,
                NAME,
                FileAttributes.ReadOnly | FileAttributes.Hidden);

            long fileSize = SetupContent(node.GetNodeId(), port, unityDebugPrintLevel, localFiles);

            node.UpdateWriteLocalInfo(DateTime.UtcNow, fileSize);
            return new DotVirtual(node, localFiles);
        }

        private DotVirtual(Node node, WorkspaceLocalFiles localFiles)
        {
            mNode = node;
            mLocalFiles = localFiles;
        }

        /// <summary>
        /// Only the last path component is compared, ignoring case, so a .virtual name in any
        /// directory matches.
        /// </summary>
        internal static bool IsDotVirtualFile(string path)
        {
            return GetNameFromWinFspPath.Get(path).Equals(NAME, StringComparison.OrdinalIgnoreCase);
        }

        internal void Delete()
        {
            // The on-disk path is looked up by node id before that entry is deleted, and the file
            // is then removed only if it exists.
            string pathInLocalDb = mLocalFiles.GetPathForFile(mNode.GetNodeId());

            mLocalFiles.Delete(mNode.GetNodeId());

            if (File.Exists(pathInLocalDb))
                File.Delete(pathInLocalDb);
        }

        static long SetupContent(
            uint nodeId,
            int port,
            int unityDebugPrintLevel,
            WorkspaceLocalFiles localFiles)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(64);
            stringBuilder.Append('{');
            stringBuilder.Append("\"port\":").Append(port);
            // A negative level omits the field. Port 5000 with level 2 gives {"port":5000,
            // "debugPrintLevel":2}, and with level -1 gives {"port":5000}.
            if (unityDebugPrintLevel > -1)
                stringBuilder.Append(", \"debugPrintLevel\":").Append(unityDebugPrintLevel);
            stringBuilder.Append('}');
            // FileMode.Create overwrites any content already stored for this node id.
            using (FileStream fs = new FileStream(
                localFiles.GetPathForFile(nodeId), FileMode.Create, FileAccess.Write))
            using (StreamWriter sw = new StreamWriter(fs))
            {
                sw.Write(stringBuilder.ToString());
                // Flushing the writer first makes the stream length include all written text, and
                // that length becomes the node size.
                sw.Flush();
                return fs.Length;
            }
        }

        const string NAME = ".virtual";

        readonly Node mNode;
        readonly WorkspaceLocalFiles mLocalFiles;
    }
}
