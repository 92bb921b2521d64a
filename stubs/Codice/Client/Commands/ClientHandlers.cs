// Stand-in for the client library's registration of its call handlers. The server folder is
// reached through CmConnection directly, so there is nothing to register.
namespace Codice.Client.Commands
{
    public static class ClientHandlers
    {
        public static void Register()
        {
        }
    }
}
