namespace Codice.CM.PlasticCacheServer
{
    public static class CacheTmpFilePath
    {
        /// <summary>
        /// The temporary file sits next to the revision file and ends in ".tmp", so
        /// DeleteCacheTmpFiles finds it if a download is interrupted.
        /// </summary>
        public static string GetForRevision(string revisionPath)
        {
            return revisionPath + TMP_EXTENSION;
        }

        const string TMP_EXTENSION = ".tmp";
    }
}
