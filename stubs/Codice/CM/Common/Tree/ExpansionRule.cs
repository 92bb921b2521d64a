// Stand-in for the client library's branch expansion rule of a writable xlink: work done on a
// branch of the parent repository goes to this branch of the xlinked repository.
namespace Codice.CM.Common.Tree
{
    public class ExpansionRule
    {
        public string SrcBranch { get; set; }
        public string DstBranch { get; set; }

        public override bool Equals(object obj)
        {
            ExpansionRule other = obj as ExpansionRule;
            return other != null && other.SrcBranch == SrcBranch && other.DstBranch == DstBranch;
        }

        public override int GetHashCode()
        {
            return (SrcBranch ?? string.Empty).GetHashCode();
        }
    }
}
