// Stand-in for the client library's connection to the version-control server. Every server name
// is played by the one server folder that client.conf names (see README, "The server folder").
using Codice.CM.Interfaces;
using Codice.LocalServer;
using PlasticPipe;

namespace Codice.Client.Common
{
    public class CmConnection
    {
        public static CmConnection Get()
        {
            return mInstance;
        }

        public IItemHandler GetItemHandler(string server)
        {
            return mHandler;
        }

        public IBranchHandler GetBranchHandler(string server)
        {
            return mHandler;
        }

        public PlasticServerBuilder GetBuildPlasticServer()
        {
            return new PlasticServerBuilder();
        }

        public ProfileManager GetProfileManager()
        {
            return new ProfileManager();
        }

        readonly LocalServerHandler mHandler = new LocalServerHandler();

        static readonly CmConnection mInstance = new CmConnection();
    }

    // A server named "organization@cloud" is a cloud server; any other name is an on-premises one.
    public class PlasticServer
    {
        public static readonly PlasticServer Invalid = new PlasticServer(null, false);

        public string Organization { get; }
        public bool IsCloud { get; }

        PlasticServer(string organization, bool isCloud)
        {
            Organization = organization;
            IsCloud = isCloud;
        }

        internal static PlasticServer FromString(string server)
        {
            if (string.IsNullOrEmpty(server))
                return Invalid;

            int at = server.LastIndexOf('@');
            bool isCloud = at > 0 && server.Substring(at + 1) == "cloud";
            return new PlasticServer(isCloud ? server.Substring(0, at) : server, isCloud);
        }
    }

    public class PlasticServerBuilder
    {
        public PlasticServer FromString(string server)
        {
            return PlasticServer.FromString(server);
        }
    }

    // The server folder keeps no per-server profiles: the default profile of client.conf applies.
    public class ProfileManager
    {
        public ServerProfile GetProfileForServer(string server)
        {
            return null;
        }
    }
}
