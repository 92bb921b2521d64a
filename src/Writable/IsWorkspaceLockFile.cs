using System;
using System.Runtime.CompilerServices;

namespace PlasticFs.Writable
{
    /// <summary>
    /// Identifies the workspace lock file by name only, never by path.
    /// </summary>
    internal static class IsWorkspaceLockFile
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool Check(string name)
        {
            // On Linux directory and file names are case sensitive when accessing FS,
            // however user still can open workspace by typing it with an arbitrary case,
            // or may be we miss some other place in the code straight accessing
            // the FS belongs the workspace.
            // There were case when workspace wasn't opened because "plastic.lck" wasn't found
            // due to the mechanism which checks the workspace.
            // That's why we are comparing in this method with IgnoreCase.
            return "plastic.lck".Equals(name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
