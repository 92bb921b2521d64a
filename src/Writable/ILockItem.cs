using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace PlasticFs.Writable
{
    internal interface ILockItem
    {
        /// <summary>
        /// Takes the exclusive lock of the item when the repository's lock rules ask for it;
        /// throws when the lock can't be had.
        /// </summary>
        void Lock(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            RevisionInfo revInfo,
            string cmPath,
            BranchInfo coBranch);
    }
}
