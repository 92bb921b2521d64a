// Stand-in for the client library's xlink: a link from a directory to a changeset of another
// (or, when relative, the same) repository or server.
namespace Codice.CM.Common
{
    public class Xlink
    {
        public RepositorySpec RepSpec { get; set; }
        public bool RelativeRepository { get; set; }
        public bool RelativeServer { get; set; }
    }
}
