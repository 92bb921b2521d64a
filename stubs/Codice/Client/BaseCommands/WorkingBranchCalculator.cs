// Stand-in for the client library's working branch of a workspace: the branch that checkouts go
// to, from the rule of the workspace's selector file (.plastic/plastic.selector) for the mount's
// repository.
using System.IO;
using System.Linq;
using System.Text;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Selectors;
using Fsp;

namespace Codice.Client.BaseCommands
{
    public static class WorkingBranchCalculator
    {
        public static BranchInfo GetWorkingBranch(WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            RepositorySelector rule = SelectorManager.ParseSelector(WorkspaceSelectorFile.Read(wkInfo))
                .Selectors.FirstOrDefault(s => SelectorHandler.Get().GetSelectorRepSpec(s.name).Equals(mount.RepSpec));
            if (rule == null)
                return null;

            RepId repId = RepositorySpecResolverProvider.Get().GetRepInfo(mount.RepSpec).Id;
            return CmConnection.Get().GetBranchHandler(mount.RepSpec.Server)
                .GetBranchInfoByName(repId, rule.items[0].checkout.name);
        }
    }

    // The workspace's selector file: on disk, or served by the volume mounted at the workspace's
    // path, as the OS would hand it over; null when neither holds it.
    internal static class WorkspaceSelectorFile
    {
        internal static string Read(WorkspaceInfo wkInfo)
        {
            string selectorPath = Path.Combine(
                Path.Combine(wkInfo.ClientPath, ClientConfig.Get().GetWkConfigDir()), "plastic.selector");

            if (File.Exists(selectorPath))
                return File.ReadAllText(selectorPath);

            byte[] content = FileSystemHost.ReadAllBytes(selectorPath);
            return content == null ? null : Encoding.UTF8.GetString(content);
        }
    }
}
