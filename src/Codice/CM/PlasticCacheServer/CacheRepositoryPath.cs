/*
 * Builds a repository's cache folder as baseDataPath/server/repId, replacing ':' with '-' and '@'
 * with '#' so the server name can be a folder name.
 */
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.PlasticCacheServer
{
    public static class CacheRepositoryPath
    {
        public static string Get(string server, RepId repId, string baseDataPath)
        {
            server = server.Replace(':', '-').Replace('@', '#');
            string repFolder = Path.Combine(Path.Combine(baseDataPath, server),
                repId.ToString());
            return repFolder;
        }
    }
}
