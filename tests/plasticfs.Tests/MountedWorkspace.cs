/*
 * These are test fixtures that stand in for a user and the OS. ServerFolder makes a temporary
 * server folder with its client.conf and PlasticAPI. MountedWorkspace mounts one workspace of it
 * through RunDynamicWorkspaces, then calls the mounted PlasticFileSystem directly with the open,
 * read, write, delete, rename and listing calls WinFsp would make. A test writes server content
 * first, calls Mount, and only then uses the file calls. Notifications records what the program
 * shows the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Codice.CM.Common;
using Fsp;
using PlasticFs.Writable.SharedCache;
using PlasticFs.Writable.WinFsp;
using Xunit;

using FspFileInfo = Fsp.Interop.FileInfo;

namespace PlasticFs.Tests
{
    // client.conf is read into one process-wide setting: tests that read it run one at a time.
    [CollectionDefinition("client.conf", DisableParallelization = true)]
    public class ClientConfCollection { }

    /// <summary>
    /// A server folder made the way a person would (a repository folder, changeset folders of
    /// plain files, and the small text files beside them), the client.conf naming it, and the
    /// client API read from that client.conf.
    /// </summary>
    class ServerFolder : IDisposable
    {
        /// <summary>
        /// A new folder per instance under the temp path, so instances never share files.
        /// </summary>
        internal readonly string Root = Path.Combine(
            Path.GetTempPath(), "plasticfs-fs-" + Guid.NewGuid());
        internal readonly Notifications Notifications = new Notifications();
        internal readonly PlasticAPI Api;

        internal ServerFolder(string user = "alice")
        {
            // Creates Root and Root/server together; ServerPath of an empty string is the server
            // folder itself.
            Directory.CreateDirectory(ServerPath(string.Empty));
            string conf = Path.Combine(Root, "client.conf");
            File.WriteAllLines(conf, new[]
            {
                "serverfolder=" + ServerPath(string.Empty), "user=" + user, "defaultserver=local",
            });
            Api = new PlasticAPI(conf);
            Api.Init();
        }

        internal string ServerPath(string relativePath)
        {
            return Path.Combine(Root, "server", relativePath);
        }

        internal void WriteOnServer(string relativePath, string content)
        {
            // Parent folders are created as needed: game/1/docs/b.txt makes game/1/docs.
            string path = ServerPath(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// The shared cache as the program builds it at start, under Root/cache.
        /// </summary>
        internal FileCache BuildSharedCache()
        {
            FileCache cache;
            // Fails the test if the cache can't be built; every call builds over the same
            // Root/cache path.
            Assert.True(FileCache.TryBuild(
                Path.Combine(Root, "cache"), 1, 10, TimeSpan.FromHours(1), TimeSpan.FromHours(1),
                TimeSpan.FromHours(1), TimeSpan.FromHours(1), Notifications, out cache));
            return cache;
        }

        public virtual void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// A workspace of a server folder mounted the way the program mounts one
    /// (RunDynamicWorkspaces in single workspace mode), and the calls the OS makes on it.
    /// </summary>
    sealed class MountedWorkspace : ServerFolder
    {
        /// <summary>
        /// These are Windows access masks handed to the volume's Open; READ_WRITE is READ plus the
        /// 0x40000000 write bit.
        /// </summary>
        internal const uint READ = 0x80000000;
        internal const uint READ_WRITE = 0xC0000000;
        internal const uint DELETE = 0x00010000;
        internal const uint READ_ATTRIBUTES = 0x00000080;

        /// <summary>
        /// Null until Mount; every file call below goes through it.
        /// </summary>
        internal PlasticFileSystem Fs;
        internal string MountPoint;

        /// <summary>
        /// Builds the shared cache and drive builder and mounts a single workspace on treeSpec
        /// under Root/wk. It then looks up the volume hosted at the new mount point. The ML hooks
        /// and prediction count pass straight through to the builders.
        /// </summary>
        internal void Mount(string treeSpec, Ml.GenerateMlBindings generateBindings = null,
            Ml.TrainPredictionEngines trainEngines = null, int maxPredictedFiles = 0)
        {
            FileCache cache = BuildSharedCache();
            // Kept so tests can look at what the cache holds on disk.
            CacheBasePath = cache.BasePath;

            BuildPlasticFsDrive buildDrive = new BuildPlasticFsDrive(
                Api, Path.Combine(Root, "storage"), TimeSpan.FromHours(1), 2, 1, 0, 2,
                TimeSpan.FromDays(1), generateBindings, trainEngines, maxPredictedFiles, Notifications);

            mWorkspaces = new RunDynamicWorkspaces(
                cache, buildDrive, generateBindings, trainEngines, false, Notifications);

            // Fails the test if the workspace doesn't start; the same id is passed on every Mount
            // of this instance.
            Assert.True(mWorkspaces.StartForSingleWorkpsaceMode(
                treeSpec, mWorkspaceId, Path.Combine(Root, "wk")));

            MountPoint = mWorkspaces.GetDrives()[0].WorkspaceInfo.ClientPath;
            // FileSystemHost.Find gives the host mounted there, and its file system is the
            // PlasticFileSystem the calls below use.
            Fs = (PlasticFileSystem)FileSystemHost.Find(MountPoint).FileSystem();
        }

        internal RunDynamicWorkspaces Workspaces { get { return mWorkspaces; } }

        internal string CacheBasePath;

        internal void Unmount()
        {
            mWorkspaces.Stop();
            Assert.Null(FileSystemHost.Find(MountPoint));
        }

        internal FileContext Open(string path, uint access)
        {
            FileContext context;
            // Open fails the test on any status but 0; TryOpen returns the status instead.
            Assert.Equal(0, TryOpen(path, access, out context));
            return context;
        }

        internal int TryOpen(string path, uint access, out FileContext context)
        {
            object node, desc;
            FspFileInfo info;
            string normalized;
            // Passes create options 0 and the access mask and returns the status; the node is the
            // FileContext that later calls pass as both node and descriptor.
            int result = Fs.Open(P(path), 0, access, out node, out desc, out info, out normalized);
            context = (FileContext)node;
            return result;
        }

        internal FileContext Create(string path, bool isDirectory = false)
        {
            object node, desc;
            FspFileInfo info;
            string normalized;
            // FILE_DIRECTORY_FILE asks for a directory; the item opens for reading and writing
            // with no attributes, security descriptor or allocation size.
            Assert.Equal(0, Fs.Create(P(path), isDirectory ? FileSystemBase.FILE_DIRECTORY_FILE : 0,
                READ_WRITE, 0, null, 0, out node, out desc, out info, out normalized));
            return (FileContext)node;
        }

        internal void Close(FileContext context)
        {
            // Calls Cleanup before Close, the order WinFsp uses; a null name and no flags delete
            // nothing.
            Fs.Cleanup(context, context, null, 0);
            Fs.Close(context, context);
        }

        internal string ReadAll(string path)
        {
            FileContext context = Open(path, READ);
            try
            {
                return Encoding.UTF8.GetString(Read(context));
            }
            finally
            {
                Close(context);
            }
        }

        internal byte[] Read(FileContext context)
        {
            List<byte> result = new List<byte>();
            IntPtr buffer = Marshal.AllocHGlobal(4096);
            try
            {
                uint read;
                // Reads 4096 bytes at a time from the offset reached so far, until a call fails or
                // returns nothing. A 5000-byte file takes 4096 at 0, then 904 at 4096, then stops
                // at 5000. A failing status ends the loop like end of file, giving a short result
                // instead of an exception.
                while (Fs.Read(context, context, buffer, (ulong)result.Count, 4096, out read) == 0 && read > 0)
                {
                    byte[] chunk = new byte[read];
                    Marshal.Copy(buffer, chunk, 0, (int)read);
                    result.AddRange(chunk);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return result.ToArray();
        }

        internal int Write(FileContext context, string content)
        {
            byte[] data = Encoding.UTF8.GetBytes(content);
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, buffer, data.Length);
                uint written;
                FspFileInfo info;
                // Writes all of content at offset 0, not appending, and returns the status. It
                // doesn't truncate, so older bytes past the new length stay.
                return Fs.Write(context, context, buffer, 0, (uint)data.Length, false, false,
                    out written, out info);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        internal void WriteAll(string path, string content)
        {
            FileContext context = Open(path, READ_WRITE);
            FspFileInfo info;
            // Truncating first makes the file hold exactly content; without it, abc written over
            // hello would leave abclo.
            Assert.Equal(0, Fs.SetFileSize(context, context, 0, false, out info));
            Assert.Equal(0, Write(context, content));
            Close(context);
        }

        internal void Delete(string path)
        {
            Assert.Equal(0, TryDelete(path));
        }

        internal int TryDelete(string path)
        {
            // Open asserts, so a missing path fails the test rather than giving a status.
            FileContext context = Open(path, DELETE);
            int result = Fs.CanDelete(context, context, P(path));
            // The delete flag goes to Cleanup only when CanDelete allowed it, and the status
            // returned is CanDelete's.
            Fs.Cleanup(context, context, P(path), result == 0 ? FileSystemBase.CleanupDelete : 0);
            Fs.Close(context, context);
            return result;
        }

        internal void Rename(string path, string newPath, bool replaceIfExists = false)
        {
            Assert.Equal(0, TryRename(path, newPath, replaceIfExists));
        }

        internal int TryRename(string path, string newPath, bool replaceIfExists = false)
        {
            // Rename runs on a handle opened with DELETE, with both paths converted by P.
            FileContext context = Open(path, DELETE);
            int result = Fs.Rename(context, context, P(path), P(newPath), replaceIfExists);
            Close(context);
            return result;
        }

        /// <summary>
        /// The pending changes as plastic.wkstatus tells them, as "kinds path [from old path]".
        /// </summary>
        internal IEnumerable<string> Status()
        {
            List<string> result = new List<string>();
            foreach (string line in ReadAll("/.plastic/plastic.wkstatus").Split(
                new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.TrimEnd('\r').Split('\t');
                // Field 0 holds the kinds, field 2 the path and field 3, if present, the old path,
                // each with the mount point cut off. Kinds, x and MountPoint/a.txt as fields 0 to
                // 2 give kinds /a.txt.
                result.Add(fields[0] + " " + fields[2].Substring(MountPoint.Length) +
                    (fields.Length > 3 ? " from " + fields[3].Substring(MountPoint.Length) : ""));
            }
            return result;
        }

        internal Dictionary<string, FspFileInfo> List(string path)
        {
            FileContext context = Open(path, READ);
            Dictionary<string, FspFileInfo> result = new Dictionary<string, FspFileInfo>();
            object marker = null;
            string name;
            FspFileInfo info;
            // A null pattern and marker start a full listing; the volume advances the marker
            // through ref until no entry is left.
            while (Fs.ReadDirectoryEntry(context, context, null, null, ref marker, out name, out info))
                result.Add(name, info);
            Close(context);
            return result;
        }

        /// <summary>
        /// Test paths are written with '/'; the volume takes them rooted, in this platform's form.
        /// </summary>
        internal static string P(string path)
        {
            // On Windows /a.txt becomes \a.txt; elsewhere the path is unchanged.
            return path.Replace('/', Path.DirectorySeparatorChar);
        }

        internal static void Symlink(string target, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Needs an ln command on the path; the link's parent folder is made first, and the
            // call waits for ln to finish.
            using (Process ln = Process.Start(new ProcessStartInfo("ln", "-s " + target + " " + path)
                { UseShellExecute = false }))
                ln.WaitForExit();
        }

        public override void Dispose()
        {
            // Stops only if still mounted, so a test that already called Unmount doesn't stop
            // twice. The stop comes before the base deletes Root, whose wk folder was the
            // workspaces' base.
            if (mWorkspaces != null && FileSystemHost.Find(MountPoint) != null)
                mWorkspaces.Stop();

            base.Dispose();
        }

        readonly Guid mWorkspaceId = Guid.NewGuid();
        RunDynamicWorkspaces mWorkspaces;
    }

    /// <summary>
    /// Keeps what the program tells the user.
    /// </summary>
    class Notifications : IShowNotification
    {
        internal readonly List<string> Shown = new List<string>();

        /// <summary>
        /// An entry is the kind, a colon and the values joined by " | ": ShowError of t and m gives
        /// error: t | m.
        /// </summary>
        void Add(string kind, params object[] values)
        {
            // Locked because notifications can arrive from the workspaces loop while a test reads
            // All.
            lock (Shown)
                Shown.Add(kind + ": " + string.Join(" | ", values));
        }

        internal string All()
        {
            lock (Shown)
                return string.Join("\n", Shown);
        }

        void IShowNotification.ShowInfo(string title, string message) { Add("info", title, message); }
        void IShowNotification.ShowWarning(string title, string message) { Add("warning", title, message); }
        void IShowNotification.ShowError(string title, string message) { Add("error", title, message); }
        void IShowNotification.ShowLockedItemNotification(WorkspaceInfo wkInfo, string cmPath, string lockHolder) { Add("locked", cmPath, lockHolder); }
        void IShowNotification.ShowOutOfSpaceNotification(WorkspaceInfo wkInfo, string cmPath) { Add("space", cmPath); }
        void IShowNotification.ShowWorkspaceLockedNotification(string wkName, LockingOperationType type) { Add("wklocked", wkName, type); }
        void IShowNotification.ShowCacheCleanupTooBigNotification(ulong maxCacheSizeInBytes, ulong bytesToBeEvicted) { Add("cachebig", maxCacheSizeInBytes, bytesToBeEvicted); }
        void IShowNotification.ShowCacheCleanupLowDiskSpaceNotification(ulong freeDiskSpaceInBytes, ulong bytesToBeEvicted) { Add("lowdisk", freeDiskSpaceInBytes, bytesToBeEvicted); }
    }
}
