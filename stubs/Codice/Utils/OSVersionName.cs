// Stand-in for the client library's name of the running operating system.
using System;

namespace Codice.Utils
{
    public static class OSVersionName
    {
        public static string GetOSVersionName()
        {
            return Environment.OSVersion.ToString();
        }
    }
}
