using Codice.CM.Common;
using Codice.CM.Common.Mount;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable
{
    /// <summary>
    /// The branch that changes under a mount go to.
    /// </summary>
    internal interface ISolveWorkingBranch
    {
        /// <summary>
        /// -1 when there is no working branch.
        /// </summary>
        long GetWorkingBranchIdByMount(Node root, MountPointWithPath mount);

        BranchInfo GetWorkingBranchByMount(Node root, MountPointWithPath mount);

        BranchInfo GetWorkingBranchWithoutBranchExpansion(Node root, MountPointWithPath mount);
    }
}
