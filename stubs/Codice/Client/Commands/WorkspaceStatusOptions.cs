// Stand-in for the client library's choice of what a workspace status reports.
using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum WorkspaceStatusOptions : uint
    {
        Changed = 1,
        Checkedout = 2,
        Moved = 4,
        Deleted = 8,
        Private = 16,
        Ignored = 32,
        OnlyIgnored = 64,
        Controlled = 128,
    }
}
