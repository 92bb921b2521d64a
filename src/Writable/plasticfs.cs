/*
 * Declares contracts and constants for a writable file system. It covers unlocking items, a local
 * cache of revision files, downloading revision content, virtual files and their edit times,
 * symlink lookups, change notification kinds, and the file states used by diagnostics. No
 * implementations appear here, so no calls move between these types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using Codice.CM.Common;
using Codice.Client.BaseCommands.Download;
using pbr = global::Google.Protobuf.Reflection;

namespace PlasticFs.Writable
{
    public interface IUnlockItem
    {
        void UnlockItem(RepositorySpec repSpec, string cmPath, long itemId, BranchInfo branch);

        void UnlockItems(List<MountUnlockCandidates> candidates);
    }

    public interface IUpdateFileCache
    {
        bool ContainsRevision(string server, RepId repId, long revId);

        string GetFilePath(string server, RevisionInfo revInfo);

        string GetRepositoryPath(string server, RepId repId);

        /// <summary>
        /// The return value carries the file name, and the out parameter carries the folder name,
        /// both for the same revision id.
        /// </summary>
        string GetRevisionFileNameAndFolderName(
            long revId,
            out string revFolderName);

        ulong GetTotalSizeInBytes();
    }

    public interface IUpdateFileDownloader
    {
        /// <summary>
        /// Two overloads exist: one takes the repository, revision and output path separately, and
        /// the other takes them bundled in a single DownloadFileInfo.
        /// </summary>
        void Download(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string outputFile);

        void DownloadAll();

        void Download(DownloadFileInfo fileInfo);

        void CancelDownload();
    }

    [Obfuscation(Exclude = true)]
    public enum PlasticFsMethods
    {
        /// <summary>
        /// The numbers are set by hand, so any code that stores or compares these values as
        /// integers keeps working if members are reordered.
        /// </summary>
        Open = 0,
        Create = 1,
        Read = 2,
        Write = 3,
        ReadDirectory = 4,
        Download = 5,
        Cleanup = 6,
        Close = 7,
        Other = 8,
    }
}

namespace PlasticFs.Writable.Virtual
{
    internal interface ISetSelectorProgress
    {
        void SetInProgress();

        void SetAsFinished();
    }

    internal interface IVirtualFile
    {
        bool TrySetup(FileSystemRights fsRights);

        void ContentChanged();

        FileStream OpenForReading();

        FileStream OpenForWriting();

        FileStream OpenForReset();

        void CloseFile(FileStream fileStream);

        bool ShouldGetListed();
    }

    public interface IVirtualFileLastEdit
    {
        void Update(DateTime utcNow);
    }
}

namespace PlasticFs.Writable.WinFsp
{
    internal interface ISymlinkFileSystem
    {
        bool IsSymlink(string serverPath);

        string GetSymlinkTargetPath(string serverPath);
    }

    internal enum NotifyType
    {
        Created,
        Changed,
        Deleted,
        RenamedOldPath,
        RenamedNewPath,
    }

    internal static class ReparseTags
    {
        /// <summary>
        /// These constants must equal the reparse tag values Windows defines for mount points and
        /// symbolic links, or reparse data will not be recognised.
        /// </summary>
        internal const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
        internal const uint IO_REPARSE_TAG_SYMLINK     = 0xA000000C;
    }
}

namespace PlasticFs.Writable.WkTree
{
    public interface IDeleteCheckoutLocalData
    {
        void Delete(uint nodeId);
    }
}

namespace Virtualization.Diagnostics
{
    public enum FileState
    {
        /// <summary>
        /// In a Protocol Buffers enum the numbers are what get serialized, so renumbering a state
        /// breaks data already written.
        /// </summary>
        [pbr::OriginalName("Virtual")] Virtual = 0,
        [pbr::OriginalName("Placeholder")] Placeholder = 1,
        [pbr::OriginalName("HydratedPlaceholder")] HydratedPlaceholder = 2,
        [pbr::OriginalName("DirtyPlaceholder")] DirtyPlaceholder = 3,
        [pbr::OriginalName("DirtyHydratedPlaceholder")] DirtyHydratedPlaceholder = 4,
        [pbr::OriginalName("FullFile")] FullFile = 5,
        [pbr::OriginalName("Tombstone")] Tombstone = 6,
    }
}
