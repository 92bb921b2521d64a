/*
 * Finds the working branch of the mount point that contains a changed node, without branch
 * expansion. The mount is resolved from the root tree and the node's path. The result is null when
 * no mount is found or when the branch lookup raises a security exception, and that exception is
 * logged.
 */
using Codice.CM.Common;
using Codice.Client.Commands.Tree;

using PlasticFs.Writable.Tree;

using Codice.LogWrapper;

namespace PlasticFs.Writable
{
    internal class SolveBranchNameForUnlock : ISolveBranchNameForUnlock
    {
        internal SolveBranchNameForUnlock(
            Node root, ISolveWorkingBranch solveWorkingBranch)
        {
            mRoot = root;
            mSolveWorkingBranch = solveWorkingBranch;
        }

        BranchInfo ISolveBranchNameForUnlock.GetBranchName(RepositorySpec repSpec, TreeChangedNode node)
        {
            Codice.CM.Common.Mount.MountPointWithPath mountWithPath =
                WalkTree.GetMountPointWithPath(
                    mRoot, node.GetCmPath(), out var xlinks);

            if (mountWithPath == null)
                return null;

            try
            {
                return mSolveWorkingBranch.GetWorkingBranchWithoutBranchExpansion(
                    mRoot, mountWithPath);
            }
            catch (CmSecurityException e)
            {
                mLog.ErrorFormat(
                    "The branch for mountpoint '{0}' couldn't be retrieved. Error: {1}",
                    mountWithPath.MountPath, e.Message);

                return null;
            }
        }

        readonly Node mRoot;
        readonly ISolveWorkingBranch mSolveWorkingBranch;

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
