/*
 * Spreads per-node local files over 500 subfolders of a base path, choosing the folder by node id
 * modulo 500. Build creates all the subfolders up front, so later file paths have an existing
 * parent folder. A file's name is its id in decimal.
 */
using System.IO;

using Codice.LogWrapper;

namespace PlasticFs.Writable
{
    internal class WorkspaceLocalFiles
    {
        internal static WorkspaceLocalFiles Build(string basePath)
        {
            string[] folders = new string[SHARDING_LEVEL];

            for (uint i = 0; i < SHARDING_LEVEL; i++)
            {
                string folderPath = GetFolderPath(basePath, i);
                Directory.CreateDirectory(folderPath);
                folders[i] = folderPath;
            }

            return new WorkspaceLocalFiles(folders);
        }

        internal string GetPathForFile(uint nodeId)
        {
            return GetFilePath(mFolders, nodeId);
        }

        internal void Delete(uint id)
        {
            mLog.InfoFormat("Deleting file {0}", id);

            string file = GetFilePath(mFolders, id);
            // A file that does not exist is not an error; Delete just returns.
            if (!File.Exists(file))
                return;

            File.Delete(file);
        }

        static string GetFolderPath(string basePath, uint id)
        {
            return basePath + Path.DirectorySeparatorChar + (id % SHARDING_LEVEL);
        }

        static string GetFilePath(string[] folders, uint id)
        {
            // Example: id 1234 goes to folder 234 (1234 % 500) with the file name 1234.
            return folders[(int)(id % SHARDING_LEVEL)] + Path.DirectorySeparatorChar + id;
        }

        static readonly ILog mLog = LogManager.GetLogger("TemporaryPath");

        WorkspaceLocalFiles(string[] folders)
        {
            mFolders = folders;
        }

        private const short SHARDING_LEVEL = 500;

        readonly string[] mFolders;
    }
}
