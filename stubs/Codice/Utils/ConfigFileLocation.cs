// Stand-in for the client library's settings locations: the user's config folder
// (~/.plastic4 style, under the user's application data), where config files are looked up.
using System;
using System.IO;

namespace Codice.Utils
{
    public static class UserConfigFolder
    {
        public static string GetFolder()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "plastic4");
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
