// Stand-in for the client library's configuration shared from the server. The server folder
// shares none, so only the workspace's own settings apply.
namespace Codice.Client.BaseCommands.Config
{
    public class GlobalConfig
    {
        public static GlobalConfig Instance { get; } = new GlobalConfig();
    }
}
