// Stand-in for the client library's differences between two trees: one item added, deleted,
// changed or moved (or an xlink whose target changed), with the mount it belongs to.
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Merge
{
    public class Difference
    {
        public enum DiffNodeStatus
        {
            Added,
            Deleted,
            Changed,
            Moved,
        }

        public DiffNodeStatus Status { get; set; }
        public string Path { get; set; }
        public object ItemId { get; set; }
        public bool IsDirectory { get; set; }
    }

    public class DiffMoved : Difference
    {
        public string SrcPath { get; set; }
        public string DstPath { get; set; }
    }

    public class DiffXlinkChanged : Difference
    {
    }

    public class ClientDiff
    {
        public Difference Diff { get; }
        public MountPointWithPath Mount { get; }

        public ClientDiff(Difference diff, MountPointWithPath mount)
        {
            Diff = diff;
            Mount = mount;
        }
    }
}
