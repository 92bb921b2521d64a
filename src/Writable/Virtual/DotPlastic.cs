/*
 * Builds the config folder under the root and its fixed set of files, each created by name as a
 * private node stamped with the given time. Every Add method is a thin wrapper over AddChild and
 * differs only in the name and the attributes. Directory is used for the folder itself, ReadOnly
 * for files that are only read, and Normal for files clients write. The file methods take the node
 * returned by Add as their parent, and each returns the new node.
 */
using System;
using System.IO;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.Virtual
{
    /// <summary>
    /// Creates the workspace config folder and the private nodes inside it that the virtual files
    /// serve. Files a client writes to are writable; status files are read-only.
    /// </summary>
    internal static class DotPlastic
    {
        /// <summary>
        /// The folder's name comes from the caller; the files below it use fixed names.
        /// </summary>
        internal static Node Add(Node root, string name, DateTime now)
        {
            return AddChild(root, name, now, FileAttributes.Directory);
        }

        internal static Node AddDynamicWorkspace(Node dotPlastic, DateTime now)
        {
            return AddChild(dotPlastic, "plastic.dynamic", now, FileAttributes.ReadOnly);
        }

        internal static Node AddPlasticWkTree(Node dotPlastic, DateTime now)
        {
            return AddChild(dotPlastic, "plastic.wktree", now, FileAttributes.Normal);
        }

        internal static Node AddPlasticWkChangesTree(Node dotPlastic, DateTime now)
        {
            return AddChild(dotPlastic, "plastic.changes", now, FileAttributes.Normal);
        }

        internal static Node AddPlasticWorkspace(Node dotPlastic, DateTime now)
        {
            return AddChild(dotPlastic, "plastic.workspace", now, FileAttributes.ReadOnly);
        }

        internal static Node AddPlasticSelector(Node dotPlastic, DateTime now)
        {
            return AddChild(dotPlastic, "plastic.selector", now, FileAttributes.Normal);
        }

        internal static Node AddPlasticSetSelectorProgress(Node dotPlastic, DateTime now)
        {
            return AddChild(dotPlastic, "plastic.setselectorprogress", now, FileAttributes.ReadOnly);
        }

        internal static Node AddPlasticWorkspaceStatus(Node dotPlastic, DateTime now)
        {
            return AddChild(dotPlastic, "plastic.wkstatus", now, FileAttributes.ReadOnly);
        }

        internal static Node AddPlasticVfsStatus(Node dotPlastic, DateTime now)
        {
            return AddChild(dotPlastic, "vfs_status", now, FileAttributes.ReadOnly);
        }

        internal static Node AddPlasticVfsFilesStatus(Node dotPlastic, DateTime now)
        {
            return AddChild(dotPlastic, "vfs_files_status", now, FileAttributes.ReadOnly);
        }

        internal static Node AddPlasticVfsRequestStats(Node dotPlastic, DateTime now)
        {
            return AddChild(dotPlastic, "vfs_request_stats", now, FileAttributes.ReadOnly);
        }

        internal static Node AddPlasticVfsDownloadFiles(Node dotPlastic, DateTime now)
        {
            return AddChild(dotPlastic, "vfs_download_files", now, FileAttributes.Normal);
        }

        /// <summary>
        /// CreateChild attaches the node under parent first; InitPrivate then makes it private with
        /// the given time and attributes.
        /// </summary>
        static Node AddChild(Node parent, string name, DateTime now, FileAttributes attributes)
        {
            Node child = parent.CreateChild(name);
            child.InitPrivate(now, attributes);
            return child;
        }
    }
}
