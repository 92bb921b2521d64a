// Stand-in for the client library's repository spec and repository info: a repository named on a
// server, and the same repository once resolved to its id.
using System;

namespace Codice.CM.Common
{
    public class RepositorySpec
    {
        public string Name { get; set; }
        public string Server { get; set; }

        public static RepositorySpec BuildFromNameAndResolvedServer(string name, string server)
        {
            return new RepositorySpec { Name = name, Server = server };
        }

        public override bool Equals(object obj)
        {
            RepositorySpec other = obj as RepositorySpec;
            return other != null
                && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Server, other.Server, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty);
        }

        public override string ToString()
        {
            return Name + "@" + Server;
        }
    }

    public class RepositoryInfo
    {
        public RepId Id { get; set; }
        public string Name { get; set; }
        public string Server { get; set; }
    }
}
