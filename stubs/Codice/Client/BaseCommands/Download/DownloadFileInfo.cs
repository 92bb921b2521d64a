// Stand-in for the client library's request to download one revision to a local file.
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Download
{
    public class DownloadFileInfo
    {
        public RepositorySpec RepSpec { get; }
        public RevisionInfo RevInfo { get; }
        public bool IsXlinkedFile { get; }
        public string LocalPath { get; }
        public bool SetReadOnly { get; }
        // Set by the downloader once the file was written.
        public bool IsCorrect { get; set; }

        public DownloadFileInfo(
            RepositorySpec repSpec, RevisionInfo revInfo, bool bIsXlinkedFile,
            string localPath, bool bSetReadOnly)
        {
            RepSpec = repSpec;
            RevInfo = revInfo;
            IsXlinkedFile = bIsXlinkedFile;
            LocalPath = localPath;
            SetReadOnly = bSetReadOnly;
        }
    }
}
