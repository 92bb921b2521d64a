// Stand-in for the client library's settings, read from client.conf: plain text, one key=value a
// line ('#' starts a comment). Keys: serverfolder (the folder that plays the server), user (the
// user name), defaultserver (the server name), and optionally downloadpoolsize and
// newworkspacetreeformat (true or false).
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Utils;
using PlasticPipe;

namespace Codice.Client.Common
{
    public class ClientConfig
    {
        // Reads the given client.conf, or the one in the user's config folder when null.
        public static void Init(string clientConfPath)
        {
            mInstance = new ClientConfig(
                clientConfPath ?? ConfigFileLocation.GetConfigFilePath("client.conf"));
        }

        public static ClientConfig Get()
        {
            if (mInstance == null)
                Init(null);
            return mInstance;
        }

        ClientConfig(string filePath)
        {
            if (!File.Exists(filePath))
                return;

            foreach (string line in File.ReadAllLines(filePath))
            {
                string trimmed = line.Trim();
                int index = trimmed.IndexOf('=');
                if (trimmed.StartsWith("#") || index <= 0)
                    continue;

                mValues[trimmed.Substring(0, index).Trim()] = trimmed.Substring(index + 1).Trim();
            }
        }

        public string GetServerFolder()
        {
            return GetValue("serverfolder", null);
        }

        public string GetUser()
        {
            return GetValue("user", Environment.UserName);
        }

        public string GetDefaultServer()
        {
            return GetValue("defaultserver", null);
        }

        public ServerProfile GetDefaultProfile()
        {
            string server = GetDefaultServer();
            if (string.IsNullOrEmpty(server))
                return null;

            return new ServerProfile(server, GetUser());
        }

        public short GetDownloadPoolSize()
        {
            return short.Parse(GetValue("downloadpoolsize", "4"));
        }

        public string GetWkConfigDir()
        {
            return ".plastic";
        }

        public bool IsNewWorkspaceTreeFormatEnabled()
        {
            return bool.Parse(GetValue("newworkspacetreeformat", "true"));
        }

        string GetValue(string key, string defaultValue)
        {
            string value;
            return mValues.TryGetValue(key, out value) && value.Length > 0 ? value : defaultValue;
        }

        readonly Dictionary<string, string> mValues =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static volatile ClientConfig mInstance;
    }
}
