/*
 * Finds the branch of a changed tree node in a repository, for unlocking.
 */
using Codice.Client.Commands.Tree;
using Codice.CM.Common;

namespace PlasticFs.Writable
{
    internal interface ISolveBranchNameForUnlock
    {
        BranchInfo GetBranchName(RepositorySpec repSpec, TreeChangedNode node);
    }
}
