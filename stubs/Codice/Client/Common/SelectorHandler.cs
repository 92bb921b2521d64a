// Stand-in for the client library's reading of a selector's repository name, "repo" or
// "repo@server"; a name without a server is on client.conf's default server.
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class SelectorHandler
    {
        public static SelectorHandler Get()
        {
            return mInstance;
        }

        public RepositorySpec GetSelectorRepSpec(string repositoryName)
        {
            int at = repositoryName.IndexOf('@');
            return RepositorySpec.BuildFromNameAndResolvedServer(
                at < 0 ? repositoryName : repositoryName.Substring(0, at),
                at < 0 ? ClientConfig.Get().GetDefaultServer() : repositoryName.Substring(at + 1));
        }

        static readonly SelectorHandler mInstance = new SelectorHandler();
    }
}
