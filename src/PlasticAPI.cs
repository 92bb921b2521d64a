using System.Collections.Generic;
using System.Text;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.CM.Interfaces;

namespace PlasticFs
{
    /// <summary>
    /// The program's gateway to the version-control server: specs and selectors resolved to a
    /// repository and changeset, trees, revision content, history and annotation.
    /// </summary>
    internal class PlasticAPI
    {
        internal PlasticAPI(string clientConf)
        {
            mClientConf = clientConf;
        }

        /// <summary>
        /// Reads client.conf: the given file, or the one in the user's config folder when null.
        /// </summary>
        internal void Init()
        {
            ClientConfig.Init(mClientConf);
        }

        internal static class Selector
        {
            internal static string BuildSelectorFromBranchName(RepositorySpec repSpec, string branchName)
            {
                return string.Format("br:{0}@{1}@{2}", branchName, repSpec.Name, repSpec.Server);
            }
        }

        internal WorkspaceSelector GetWorkspaceSelector(string selector)
        {
            return SelectorManager.ParseSelector(selector);
        }

        /// <summary>
        /// The repository of the first rule: the one mounted at the workspace root.
        /// </summary>
        internal RepositorySpec GetTargetSelectorRepSpec(WorkspaceSelector selector)
        {
            return SelectorHandler.Get().GetSelectorRepSpec(selector.Selectors[0].name);
        }

        internal long GetTargetSelectorChangeset(WorkspaceSelector selector)
        {
            ItemSelector item = selector.Selectors[0].items[0];
            RepositorySpec repSpec = GetTargetSelectorRepSpec(selector);

            if (item.changeset >= 0)
                return item.changeset;

            RepId repId = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec).Id;
            IBranchHandler branchHandler = CmConnection.Get().GetBranchHandler(repSpec.Server);

            if (item.label != null)
                return branchHandler.GetLabelChangeset(repId, item.label);

            BranchInfo branch = branchHandler.GetBranchInfoByName(repId, item.branch);
            if (branch == null)
                throw new CmException("BRANCH_NOT_FOUND", string.Format(
                    "The branch {0} does not exist in repository {1}.", item.branch, repSpec.Name),
                    item.branch);

            return branch.Changeset;
        }

        /// <summary>
        /// Gives the selector text for a tree spec such as "br:/main@repo@server", with the
        /// repository it names.
        /// </summary>
        internal string BuildSelectorFromTreeSpec(string treeSpec, out RepositorySpec repSpec)
        {
            WorkspaceSelector selector = GetWorkspaceSelector(treeSpec);
            repSpec = GetTargetSelectorRepSpec(selector);
            return selector.ToString();
        }

        internal TreeContent GetSelectorContent(string selector)
        {
            WorkspaceSelector workspaceSelector = GetWorkspaceSelector(selector);
            RepositorySpec repSpec = GetTargetSelectorRepSpec(workspaceSelector);

            return CmConnection.Get().GetItemHandler(repSpec.Server).GetTreeContent(
                repSpec, GetTargetSelectorChangeset(workspaceSelector));
        }

        /// <summary>
        /// The tree below path; without bRecursive, only that node and its children.
        /// </summary>
        internal TreeContent GetTreeContentFromSpec(string treeSpec, string path, bool bRecursive)
        {
            TreeContent result = GetSelectorContent(treeSpec);

            foreach (string name in path.Split(new char[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                result.Tree = result.Tree.Children.Find(c => c.Name == name);
                if (result.Tree == null)
                    return null;
            }

            if (!bRecursive)
            {
                foreach (TreeNode child in result.Tree.Children)
                    child.Children.Clear();
            }

            return result;
        }

        internal string GetBranchName(RepositorySpec repSpec, long branchId)
        {
            RepId repId = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec).Id;
            return CmConnection.Get().GetBranchHandler(repSpec.Server).GetBranchInfo(repId, branchId).Name;
        }

        internal void GetFile(RepositorySpec repSpec, RevisionInfo revInfo, string outputFile)
        {
            CmConnection.Get().GetItemHandler(repSpec.Server).GetRevisionData(
                revInfo.RepId, revInfo, outputFile);
        }

        internal ItemHistory GetFileHistory(RepositorySpec repSpec, long itemId)
        {
            RepId repId = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec).Id;
            return CmConnection.Get().GetItemHandler(repSpec.Server).GetItemHistory(repId, itemId);
        }

        /// <summary>
        /// The server compares revisions line by line as they are; the options (comparison
        /// method, encoding, revision to compare with) stay at null, the defaults.
        /// </summary>
        internal List<AnnotatedLine> GetFileAnnotate(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string comparisonMethod,
            Encoding encoding,
            RevisionInfo compareWith)
        {
            return CmConnection.Get().GetItemHandler(repSpec.Server).GetAnnotation(revInfo.RepId, revInfo.Id);
        }

        /// <summary>
        /// Reads "name#cs:5", "name#br:/main" or "name#lb:BL1"; null for anything else.
        /// </summary>
        internal PathUserRevSpec GetPathRevSpec(string pathRevSpec)
        {
            return PathUserRevSpec.Parse(pathRevSpec);
        }

        /// <summary>
        /// The item's revision in the changeset, branch head or label the spec names; null when
        /// the item is not there.
        /// </summary>
        internal RevisionInfo GetRevInfoFromRevSpec(RepositorySpec repSpec, RevSpec revSpec)
        {
            RepId repId = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec).Id;
            IBranchHandler branchHandler = CmConnection.Get().GetBranchHandler(repSpec.Server);

            long changeset = revSpec.changesetNumber;
            if (changeset < 0 && revSpec.lbName != null)
                changeset = branchHandler.GetLabelChangeset(repId, revSpec.lbName);
            if (changeset < 0 && revSpec.brName != null)
            {
                BranchInfo branch = branchHandler.GetBranchInfoByName(repId, revSpec.brName);
                changeset = branch != null ? branch.Changeset : -1;
            }

            if (changeset < 0)
                return null;

            return CmConnection.Get().GetItemHandler(repSpec.Server).GetRevisionInfo(
                repId, revSpec.itemId, changeset);
        }

        readonly string mClientConf;
    }
}
