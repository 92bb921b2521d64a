// Stand-in for the client library's connection profile: the server, and the user known to it.
namespace PlasticPipe
{
    public class ServerProfile
    {
        public string Server { get; }
        public string SecurityConfig { get; }
        // Here always the plain user-name mode.
        public string WorkingMode { get { return "NameWorkingMode"; } }

        public ServerProfile(string server, string user)
        {
            Server = server;
            SecurityConfig = user;
        }
    }
}
