// Stand-in for the client library's settings locations: the user's config folder
// ("plasticfs" under the user's local application data), where config files are looked up.
using System;
using System.IO;

namespace Codice.Utils
{
    public static class UserConfigFolder
    {
        public static string GetFolder()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "plasticfs");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public static class ConfigFileLocation
    {
        public static string GetConfigFilePath(string fileName)
        {
            return Path.Combine(UserConfigFolder.GetFolder(), fileName);
        }
    }
}
