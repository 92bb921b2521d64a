// Stand-in for the client library's working branch of a workspace: the branch that checkouts go
// to, from the rule of the workspace's selector file (.plastic/plastic.selector) for the mount's
// repository.
using System.IO;
using System.Linq;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Selectors;

namespace Codice.Client.BaseCommands
{
    public static class WorkingBranchCalculator
    {
        public static BranchInfo GetWorkingBranch(WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            string selectorPath = Path.Combine(
                Path.Combine(wkInfo.ClientPath, ClientConfig.Get().GetWkConfigDir()), "plastic.selector");

            RepositorySelector rule = SelectorManager.ParseSelector(File.ReadAllText(selectorPath))
                .Selectors.FirstOrDefault(s => SelectorHandler.Get().GetSelectorRepSpec(s.name).Equals(mount.RepSpec));
            if (rule == null)
                return null;

            RepId repId = RepositorySpecResolverProvider.Get().GetRepInfo(mount.RepSpec).Id;
            return CmConnection.Get().GetBranchHandler(mount.RepSpec.Server)
                .GetBranchInfoByName(repId, rule.items[0].checkout.name);
        }
    }
}
