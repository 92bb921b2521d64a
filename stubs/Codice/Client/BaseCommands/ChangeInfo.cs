// Stand-in for the client library's description of one change found in a workspace.
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class ChangeInfo
    {
        public ChangeTypes ChangeTypes { get; set; }
        public EnumRevisionType DataType { get; set; }
        // Workspace path of the item; for a move, where it is now, and OldPath where it was.
        public string Path { get; set; }
        public string OldPath { get; set; }
        public MountPointWithPath Mount { get; set; }
        public RevisionInfo RevInfo { get; set; }
        public FsNode LocalInfo { get; set; }

        public override string ToString()
        {
            return ChangeTypes + " " + Path;
        }
    }
}
