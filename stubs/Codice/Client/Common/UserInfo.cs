// Stand-in for the client library's current user: the user that client.conf names, and how a
// connection profile gives its user name.
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class UserInfo
    {
        public static UserInfo Get()
        {
            return mInstance;
        }

        public SEID GetCurrentSEID()
        {
            return new SEID(ClientConfig.Get().GetUser(), false);
        }

        static readonly UserInfo mInstance = new UserInfo();
    }

    public enum SEIDWorkingMode
    {
        NameWorkingMode,
    }

    public static class SEIDWorkingModeConverter
    {
        public static SEIDWorkingMode GetEnumWorkingMode(string workingMode)
        {
            return (SEIDWorkingMode)System.Enum.Parse(typeof(SEIDWorkingMode), workingMode);
        }
    }
}

namespace Codice.Client.Common.Authentication
{
    public class UserNameResolver
    {
        // In the name working mode the profile's security config is the user name itself.
        public string GetUserName(SEIDWorkingMode workingMode, string securityConfig, string server)
        {
            return securityConfig;
        }
    }
}
