// Stand-in for the client library's item kinds, change kinds and the operations that lock a
// workspace.
using System;

namespace Codice.CM.Common
{
    public enum EnumItemType
    {
        File,
        Directory,
    }

    [Flags]
    public enum ChangeTypes
    {
        None = 0,
        Added = 1,
        Checkedout = 2,
        Changed = 4,
        Deleted = 8,
        Moved = 16,
        Private = 32,
        Ignored = 64,
    }

    public enum LockingOperationType
    {
        None,
        Add,
        ApplyLocalChanges,
        Checkin,
        Checkout,
        Copy,
        Delete,
        IncomingChanges,
        Merge,
        Move,
        Rebase,
        Revert,
        SetSelector,
        Status,
        Test,
        Undelete,
        Undo,
        Update,
        Workspace_Tree,
    }
}
