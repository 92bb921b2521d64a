// Stand-in for the client library's branch expansion of xlinks: the branch of the xlinked
// repository that takes the work done on a branch of the parent repository.
using System.Collections.Generic;
using System.Linq;

using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LocalServer;

namespace Codice.Client.Common.Xlinks
{
    public static class XlinkBranchExpander
    {
        public interface IExpansionRulesUpdater
        {
            void UpdateExpansionRule(string xlinkCmPath, ExpansionRule newRule);
        }
    }

    public static class ClientXlinkBranchExpander
    {
        // A rule of the xlink for the parent branch wins. Otherwise work goes to the branch of the
        // linked changeset, or, with expansion allowed and another parent branch, to a branch of
        // the parent branch's name, recorded as a new rule of a writable xlink.
        public static BranchInfo GetXlinkExpansionBranchInfo(
            string xlinkCmPath,
            ClientXlink xlink,
            BranchInfo rootBrInfo,
            BranchInfo parentRepBrInfo,
            bool bAllowBranchExpansion,
            XlinkBranchExpander.IExpansionRulesUpdater rulesUpdater)
        {
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(xlink.RepSpec);
            ServerRepository rep = ServerFolder.GetRepository(repInfo.Id);

            ExpansionRule rule = xlink.ExpansionRules.FirstOrDefault(r => r.SrcBranch == parentRepBrInfo.Name);
            if (rule != null)
                return GetBranch(rep, rule.DstBranch, xlink.ChangesetId);

            ServerChangeset target = rep.FindChangeset(xlink.ChangesetId);
            if (target == null)
                return null;

            if (!bAllowBranchExpansion || !xlink.Writable || target.Branch.Name == parentRepBrInfo.Name)
                return GetBranch(rep, target.Branch.Name, xlink.ChangesetId);

            rulesUpdater.UpdateExpansionRule(xlinkCmPath,
                new ExpansionRule() { SrcBranch = parentRepBrInfo.Name, DstBranch = parentRepBrInfo.Name });
            return GetBranch(rep, parentRepBrInfo.Name, xlink.ChangesetId);
        }

        // A branch not made yet starts at the linked changeset; it has no id until then.
        static BranchInfo GetBranch(ServerRepository rep, string name, long baseChangeset)
        {
            ServerBranch branch = rep.FindBranch(name);
            if (branch == null)
                return new BranchInfo() { Id = -1, Name = name, Changeset = baseChangeset };
            return new BranchInfo() { Id = branch.Id, Name = branch.Name, Changeset = branch.Head };
        }
    }

    public static class WorkingExpansionRuleSetter
    {
        public static bool ContainsExpansionRule(List<ExpansionRule> rules, ExpansionRule rule)
        {
            return rules != null && rules.Contains(rule);
        }

        // The new rule replaces any rule of the same source branch.
        public static List<ExpansionRule> SetWorkingExpansionRule(List<ExpansionRule> rules, ExpansionRule rule)
        {
            List<ExpansionRule> result = (rules ?? new List<ExpansionRule>())
                .Where(r => r.SrcBranch != rule.SrcBranch).ToList();
            result.Add(rule);
            return result;
        }
    }
}
