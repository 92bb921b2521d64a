/*
 * Works out which branch a mount point works on. For the workspace root, it parses the workspace
 * selector text, picks the repository rule whose spec equals the root mount's, takes that rule's
 * item rule for "/", and asks the repository's server for the checkout branch by name. The result
 * is kept in a volatile field and reused. For an xlinked mount, it walks the parent mounts from
 * the root downwards. Each level's branch becomes the parent branch for the next level's xlink
 * expansion. When a new expansion rule must be recorded, the expander can write it into the xlink
 * node through VirtualWorkspaceExpansionRulesUpdater, which also checks that node out.
 */
using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer;
using Codice.CM.Common.Selectors;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.Client.Commands.Xlinks;

using PlasticFs.Writable.Virtual;
using PlasticFs.Writable.WkTree;

namespace PlasticFs.Writable.BranchExpansion
{
    internal class SolveWorkingBranch : ISolveWorkingBranch
    {
        internal SolveWorkingBranch(
            PlasticSelector plasticSelector,
            ChangesTreeOperations changesTreeOperations)
        {
            mPlasticSelector = plasticSelector;
            mChangesTreeOperations = changesTreeOperations;
        }

        /// <summary>
        /// Seeds the cached root branch so later root lookups return it without parsing the
        /// selector; passing null makes the next root lookup resolve again.
        /// </summary>
        internal void SetRootMountWorkingBranch(BranchInfo workingBranchInfo)
        {
            mRootMountWorkingBranchInfo = workingBranchInfo;
        }

        /// <summary>
        /// A null branch, which includes a null mount, is reported as -1 rather than as an id.
        /// </summary>
        long ISolveWorkingBranch.GetWorkingBranchIdByMount(
            Tree.Node root, MountPointWithPath mount)
        {
            BranchInfo workingBranchInfo = GetWorkingBranchByMount(
                root, mount, true);

            if (workingBranchInfo == null)
                return -1;

            return workingBranchInfo.Id;
        }

        BranchInfo ISolveWorkingBranch.GetWorkingBranchByMount(
            Tree.Node root, MountPointWithPath mount)
        {
            return GetWorkingBranchByMount(root, mount, true);
        }

        /// <summary>
        /// Root mounts resolve the same way whatever the flag is, because only the xlink path
        /// passes it on to the expander.
        /// </summary>
        BranchInfo ISolveWorkingBranch.GetWorkingBranchWithoutBranchExpansion(
            Tree.Node root, MountPointWithPath mount)
        {
            return GetWorkingBranchByMount(root, mount, false);
        }

        BranchInfo GetWorkingBranchByMount(
            Tree.Node root, MountPointWithPath mount, bool bAllowBranchExpansion)
        {
            if (mount == null)
                return null;

            // Reading the volatile field once into a local makes the null check and the return use
            // the same value.
            BranchInfo workingBranch = mRootMountWorkingBranchInfo;

            if (mount.IsWorkspaceRoot && workingBranch != null)
                return workingBranch;

            // The selector is parsed again on every call that is not answered from the cache.
            WorkspaceSelector workspaceSelector =
                SelectorManager.ParseSelector(
                    mPlasticSelector.GetSelectorText());

            workingBranch = mount.IsWorkspaceRoot ?
                GetMainCheckoutBranchInfo(workspaceSelector, mount) :
                GetXlinkExpansionBranchInfo(
                    workspaceSelector, mount, root, bAllowBranchExpansion);

            // Only a non-null root result is cached, so a failed root lookup is retried on the
            // next call; xlink results are never cached.
            if (mount.IsWorkspaceRoot && workingBranch != null)
                mRootMountWorkingBranchInfo = workingBranch;

            return workingBranch;
        }

        /// <summary>
        /// Returns null when no repository rule matches the mount's spec, when that rule has no
        /// items, or when the chosen item rule names no checkout branch.
        /// </summary>
        internal static BranchInfo GetMainCheckoutBranchInfo(
            WorkspaceSelector selector, MountPointWithPath rootMount)
        {
            RepositorySelector repSelector = FindSelectorRule(rootMount, selector);

            if (repSelector == null || repSelector.items == null || repSelector.items.Length == 0)
                return null;

            ItemSelector itemRule = GetSelectorRuleForCmPath(repSelector, "/");
            return GetBranchInfo(rootMount, itemRule);
        }

        BranchInfo GetXlinkExpansionBranchInfo(
            WorkspaceSelector selector,
            MountPointWithPath mount,
            Tree.Node root,
            bool bAllowBranchExpansion)
        {
            // mounts[0] is resolved as the workspace root and mount itself is resolved after the
            // loop, so the list is read as mount's parents, outermost first.
            System.Collections.Generic.List<MountPointWithPath> mounts =
                Tree.WalkTree.GetParentMountPointsFromRootToBottom(root, mount);

            BranchInfo rootBrInfo = GetMainCheckoutBranchInfo(selector, mounts[0]);

            if (rootBrInfo == null)
                return null;

            // One updater, bound to the same root node, is shared by every level of the walk.
            XlinkBranchExpander.IExpansionRulesUpdater rulesUpdater =
                new VirtualWorkspaceExpansionRulesUpdater(root, mChangesTreeOperations);

            // Example: the root gives branch X and level 1 gives Y, so level 2 is resolved with
            // parent Y while the root stays X.
            BranchInfo parentRepBrInfo = rootBrInfo;

            for (int i = 1; i < mounts.Count; i++)
            {
                parentRepBrInfo = GetXlinkBranchInfo(
                    mounts[i].MountPath,
                    Tree.WalkTree.GetClientXlink(root, mounts[i]),
                    rootBrInfo,
                    parentRepBrInfo,
                    bAllowBranchExpansion,
                    rulesUpdater);

                // If any intermediate level resolves to no branch, the whole lookup yields null.
                if (parentRepBrInfo == null)
                    return null;
            }

            return GetXlinkBranchInfo(
                mount.MountPath,
                Tree.WalkTree.GetClientXlink(root, mount),
                rootBrInfo,
                parentRepBrInfo,
                bAllowBranchExpansion,
                rulesUpdater);
        }

        static BranchInfo GetXlinkBranchInfo(
            string xlinkCmPath,
            ClientXlink xlink,
            BranchInfo rootBrInfo,
            BranchInfo parentRepBrInfo,
            bool bAllowBranchExpansion,
            XlinkBranchExpander.IExpansionRulesUpdater rulesUpdater)
        {
            return ClientXlinkBranchExpander.GetXlinkExpansionBranchInfo(
                xlinkCmPath,
                xlink,
                rootBrInfo,
                parentRepBrInfo,
                bAllowBranchExpansion,
                rulesUpdater);
        }

        /// <summary>
        /// Turns the mount's repository spec into repository info to get its server and id, then
        /// looks the checkout branch up by name on that server's branch handler.
        /// </summary>
        static BranchInfo GetBranchInfo(
            MountPointWithPath mountPointWithPath,
            ItemSelector itemRule)
        {
            if (itemRule == null ||
                itemRule.checkout == null ||
                string.IsNullOrEmpty(itemRule.checkout.name))
                return null;

            RepositoryInfo repInfo =
                RepositorySpecResolverProvider.Get().GetRepInfo(
                    mountPointWithPath.RepSpec);

            return CmConnection.Get().
                GetBranchHandler(repInfo.Server).GetBranchInfoByName(
                    repInfo.Id,
                    itemRule.checkout.name);
        }

        /// <summary>
        /// The first rule whose resolved repository spec equals the mount's spec wins; later
        /// matches are ignored.
        /// </summary>
        static RepositorySelector FindSelectorRule(
            MountPointWithPath mountPointWithPath, WorkspaceSelector selector)
        {
            System.Collections.Generic.IEnumerable<RepositorySelector> repSelectors =
                selector.Selectors;

            foreach (RepositorySelector repSelector in repSelectors)
            {
                RepositorySpec repSpec =
                    SelectorHandler.Get().GetSelectorRepSpec(repSelector.name);

                if (mountPointWithPath.RepSpec.Equals(repSpec))
                    return repSelector;
            }

            return null;
        }

        /// <summary>
        /// A single item is returned without comparing paths; with several items, the first one for
        /// which InCmPath holds is returned.
        /// </summary>
        static ItemSelector GetSelectorRuleForCmPath(RepositorySelector repSelector, string cmPath)
        {
            if (repSelector.items.Length == 0)
                return null;

            if (repSelector.items.Length == 1)
                return repSelector.items[0];

            // The result should not include any mount information, because the
            // 'items' selector refers always to the path inside the repository
            // needless to say, whether or not it is mounted to a different path
            if (repSelector.mount != null && !string.IsNullOrEmpty(repSelector.mount))
                cmPath = WorkspacePath.ExtractRepositoryMountPath(repSelector.mount, cmPath);

            foreach (ItemSelector itemSelector in repSelector.items)
            {
                if (WorkspacePath.InCmPath(cmPath, itemSelector.path))
                    return itemSelector;
            }

            return null;
        }

        readonly Virtual.PlasticSelector mPlasticSelector;
        readonly WkTree.ChangesTreeOperations mChangesTreeOperations;

        /// <summary>
        /// Volatile so that a branch stored by one caller is seen by others that read it without a
        /// lock.
        /// </summary>
        volatile BranchInfo mRootMountWorkingBranchInfo;
    }

    /// <summary>
    /// Applies a new expansion rule to the xlink node found at a given repository path under the
    /// workspace root, inside the virtual tree.
    /// </summary>
    internal class VirtualWorkspaceExpansionRulesUpdater :
        XlinkBranchExpander.IExpansionRulesUpdater
    {
        internal VirtualWorkspaceExpansionRulesUpdater(
            Tree.Node rootNode,
            WkTree.ChangesTreeOperations changesTreeOperations)
        {
            mRootNode = rootNode;
            mChangesTreeOperations = changesTreeOperations;
        }

        void XlinkBranchExpander.IExpansionRulesUpdater.UpdateExpansionRule(
            string xlinkCmPath, Codice.CM.Common.Tree.ExpansionRule newRule)
        {
            // Throws when the path has no node, when the node carries no xlink, or when the xlink
            // is read-only.
            Tree.Node node = Tree.WalkTree.FindByCmPath(mRootNode, xlinkCmPath);

            if (node == null)
                throw new System.Exception(string.Format(
                    "No node found under path '{0}'", xlinkCmPath));

            Tree.Node.Controlled info = node.ControlledInfo;

            if (info == null ||
                info.Xlink == null)
                throw new System.Exception(string.Format(
                    "No xlink found at '{0}'", xlinkCmPath));

            ClientXlink xlink = info.Xlink;

            if (!xlink.Writable)
                throw new System.Exception("Cannot modify a read-only xlink!");

            // An xlink that already contains the rule is left as it is and is not checked out
            // again.
            if (WorkingExpansionRuleSetter.ContainsExpansionRule(
                    xlink.ExpansionRules, newRule))
                return;

            xlink.ExpansionRules = WorkingExpansionRuleSetter.SetWorkingExpansionRule(
                xlink.ExpansionRules, newRule);

            // Both the changes tree and the node itself are marked as checked out after the rules
            // change.
            mChangesTreeOperations.Checkout(xlinkCmPath);
            node.Checkout(
                3L,
                new SEID("plasticdrive", false));
        }

        readonly Tree.Node mRootNode;
        readonly WkTree.ChangesTreeOperations mChangesTreeOperations;
    }
}
