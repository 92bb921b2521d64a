// Stand-in for the client library's branch data: a branch of a repository and its head changeset.
namespace Codice.CM.Common
{
    public class BranchInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long Changeset { get; set; }
    }
}
