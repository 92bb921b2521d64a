using System.IO;

using Codice.Client.BaseCommands;
using Codice.CM.Common;

using PlasticFs.Writable.Tree;
using PlasticFs.Writable.SharedCache;

using static PlasticFs.Writable.SharedCache.FileCache;

namespace PlasticFs.Writable.Dynamic
{
    internal class SpecNode
    {
        /// <summary>
        /// Returns -1 when the path has no '#' or the revision cannot be resolved, and 0 once the
        /// file has been fetched into the cache, at cachedFilePath.
        /// </summary>
        internal static int CreateFile(
            string path,
            FileShare share,
            FileMode mode,
            FileOptions options,
            Tree.Node tree,
            FileCache fileCache,
            IFileDownloader fileDownloader,
            PlasticAPI api,
            FsRequestStats fsRequestStats,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification,
            out string cachedFilePath)
        {
            cachedFilePath = null;

            if (path.IndexOf('#') < 0)
                return -1;

            // The node is looked up by the part of the path before the first '#'.
            Tree.Node node = GetNode(path, tree);

            if (node == null)
                return -1;

            Tree.Node.Controlled controlledNode = node.ControlledInfo;

            if (controlledNode == null)
                return -1;

            RevisionInfo revInfo = GetRevisionInfo(path, controlledNode, api);

            if (revInfo == null)
                return -1;

            // The full spec path, not the plain file path, is passed to the cache as the file
            // name.
            cachedFilePath = fileCache.GetFile(
                controlledNode.RepSpec, revInfo, path, fileDownloader,
                fsRequestStats, recordItemAccess, showNotification);

            return 0;
        }

        /// <summary>
        /// A controlled file's path, a '#' and a spec that parses; the spec is resolved on open.
        /// </summary>
        internal static bool IsSpecFile(Tree.Node tree, string path, PlasticAPI api)
        {
            if (path.IndexOf('#') < 0)
                return false;

            Tree.Node node = GetNode(path, tree);
            return node != null && !node.IsDirectory() && node.ControlledInfo != null &&
                api.GetPathRevSpec(GetRevSpec(path)) != null;
        }

        /// <summary>
        /// Example: "\src\a.txt#cs_12" splits into "\src\a.txt" and "cs_12", and only the first
        /// part is searched for.
        /// </summary>
        static Tree.Node GetNode(string fileName, Tree.Node tree)
        {
            string[] pathAndRevSpec = fileName.Split(new char[] { '#' });

            string path = pathAndRevSpec[0];
            return WalkTree.Find(tree, path);
        }

        /// <summary>
        /// Example: "\src\a.txt#cs_12" gives "a.txt#cs:12"; every '_' after the last separator is
        /// replaced, including any in the file name.
        /// </summary>
        static string GetRevSpec(string fileName)
        {
            return fileName.Substring(
                fileName.LastIndexOf(Path.DirectorySeparatorChar) + 1).Replace('_', ':');
        }

        static RevisionInfo GetRevisionInfo(
            string fileName, Tree.Node.Controlled controlled, PlasticAPI api)
        {
            Codice.Client.Common.PathUserRevSpec pathUserRevSpec =
                api.GetPathRevSpec(GetRevSpec(fileName));

            if (pathUserRevSpec == null)
                return null;

            // The item id and repository come from the workspace file, so the spec can only select
            // a revision of that same item.
            RevSpec newRevSpec = new RevSpec();
            newRevSpec.itemId = controlled.RevInfo.ItemId;
            // A changeset that is no number resolves to no revision.
            if (!long.TryParse(pathUserRevSpec.csNumber, out newRevSpec.changesetNumber))
                return null;
            newRevSpec.brName = pathUserRevSpec.brName;
            newRevSpec.lbName = pathUserRevSpec.lbName;
            newRevSpec.repSpec = controlled.RepSpec;

            // A null result is passed back unchanged, and CreateFile turns it into -1.
            RevisionInfo newRevInfo = api.GetRevInfoFromRevSpec(
                controlled.RepSpec, newRevSpec);

            return newRevInfo;
        }
    }
}
