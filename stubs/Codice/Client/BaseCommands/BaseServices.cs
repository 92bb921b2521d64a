// Stand-in for the client library's file hash: the MD5 of the content, in base64.
using System;
using System.IO;
using System.Security.Cryptography;

namespace Codice.Client.BaseCommands
{
    public static class BaseServices
    {
        public static string CalcFileHashCode(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (MD5 md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(stream));
        }
    }
}
