/*
 * Registry mapping node ids to the virtual files served in their place; callers use it to detect,
 * look up and close them.
 */
using System.IO;
using System.Collections.Generic;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.Virtual
{
    internal class VirtualFiles
    {
        /// <summary>
        /// Dictionary.Add throws ArgumentException when the id is already registered.
        /// </summary>
        internal void Add(uint nodeId, IVirtualFile virtualFile)
        {
            mVirtualFiles.Add(nodeId, virtualFile);
        }

        internal bool Contains(uint nodeId)
        {
            return mVirtualFiles.ContainsKey(nodeId);
        }

        internal bool TryGetFile(uint nodeId, out IVirtualFile virtualFile)
        {
            return mVirtualFiles.TryGetValue(nodeId, out virtualFile);
        }

        ///  <exception cref="IOException"></exception>
        internal bool CloseFile(Node node, FileStream stream)
        {
            // Returns false and leaves the stream untouched when it is null or the node has no
            // virtual file; otherwise the virtual file closes it.
            if (stream == null)
            {
                return false;
            }

            if (!mVirtualFiles.TryGetValue(node.GetNodeId(), out IVirtualFile virtualFile))
            {
                return false;
            }

            virtualFile.CloseFile(stream);

            return true;
        }

        readonly Dictionary<uint, IVirtualFile> mVirtualFiles =
            new Dictionary<uint, IVirtualFile>();
    }
}
