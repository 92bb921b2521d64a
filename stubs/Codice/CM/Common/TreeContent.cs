// Stand-in for the client library's tree of a changeset as the server sends it: each node with
// its revision, and xlink nodes with the linked repository's tree below them.
using System.Collections.Generic;

namespace Codice.CM.Common
{
    public class TreeContent
    {
        public long ChangesetId { get; set; }
        public TreeNode Tree { get; set; }
        public RepositorySpec RepSpec { get; set; }

        public RepositorySpec GetRootRepSpec()
        {
            return RepSpec;
        }
    }

    public class TreeNode
    {
        public string Name { get; set; }
        public RevisionInfo RevInfo { get; set; }
        public int ItemFSProtection { get; set; }
        public Xlink Xlink { get; set; }
        public List<TreeNode> Children { get; } = new List<TreeNode>();

        public bool HasChildren { get { return Children.Count > 0; } }

        public bool IsDirectory()
        {
            return RevInfo.Type == EnumRevisionType.enDirectory;
        }

        public bool IsSymlink()
        {
            return RevInfo.Type == EnumRevisionType.enSymLink;
        }
    }
}
