// Stand-in for the version-control server's repository store: one repository read from a folder
// (see README, "The server folder"). Changesets are plain snapshot folders; items, revisions,
// branches and labels are worked out from them the same way each time they are read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

using Codice.CM.Common;

namespace Codice.LocalServer
{
    internal class ServerRevision
    {
        internal long Id;
        internal long ItemId;
        internal long ParentId = -1;
        internal long Changeset;
        internal long BranchId;
        internal EnumRevisionType Type;
        internal long Size;
        internal string Hash;
        internal string Owner;
        internal DateTime UtcTimeStamp;
        // The file in the changeset folder that holds the content, or the target of a symlink.
        internal string ContentPath;
        internal string SymlinkTarget;
    }

    internal class ServerXlink
    {
        internal string Path;
        internal string TargetRepository;
        internal long TargetChangeset;
        internal bool Writable;
    }

    internal class ServerChangeset
    {
        internal long Id;
        internal long ParentId = -1;
        internal ServerBranch Branch;
        internal string Owner;
        internal DateTime UtcTimeStamp;
        // Every path of the snapshot ("/" is the root) with its revision.
        internal SortedDictionary<string, ServerRevision> Entries =
            new SortedDictionary<string, ServerRevision>(StringComparer.Ordinal);
        internal List<ServerXlink> Xlinks = new List<ServerXlink>();
    }

    internal class ServerBranch
    {
        internal long Id;
        internal string Name;
        internal List<long> Changesets = new List<long>();

        internal long Head { get { return Changesets.Count == 0 ? -1 : Changesets[Changesets.Count - 1]; } }
    }

    internal class ServerRepository
    {
        internal readonly string Name;
        internal readonly string Dir;
        internal readonly RepId Id;

        internal readonly List<ServerBranch> Branches = new List<ServerBranch>();
        internal readonly SortedDictionary<long, ServerChangeset> Changesets =
            new SortedDictionary<long, ServerChangeset>();
        internal readonly Dictionary<string, long> Labels =
            new Dictionary<string, long>(StringComparer.Ordinal);
        internal readonly Dictionary<long, ServerRevision> Revisions =
            new Dictionary<long, ServerRevision>();
        internal readonly Dictionary<long, string> ItemPaths = new Dictionary<long, string>();

        internal ServerRepository(string name, string dir)
        {
            Name = name;
            Dir = dir;
            Id = IdFromName(name);
            Load();
        }

        // Stable across reloads and independent of the other repositories in the folder.
        internal static RepId IdFromName(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name)
                hash = (hash ^ c) * 16777619;
            return new RepId(hash % 1000000 + 1);
        }

        internal static Guid ChangesetGuid(string repName, long changeset)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(repName + "@" + changeset)));
        }

        // Fields of the small text files: tabs when the line has one, else spaces.
        internal static string[] SplitFields(string line)
        {
            return line.Split(new char[] { line.IndexOf('\t') >= 0 ? '\t' : ' ' },
                StringSplitOptions.RemoveEmptyEntries);
        }

        internal static IEnumerable<string[]> ReadLines(string path)
        {
            if (!File.Exists(path))
                yield break;

            foreach (string line in File.ReadAllLines(path))
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                    continue;
                yield return SplitFields(trimmed);
            }
        }

        // What a reload is keyed on: the entries of the repository folder and their write times.
        internal static string ReadSignature(string dir)
        {
            StringBuilder result = new StringBuilder();
            foreach (string entry in Directory.GetFileSystemEntries(dir).OrderBy(e => e, StringComparer.Ordinal))
            {
                // Held locks and uploaded bindings are read afresh on each call.
                string name = Path.GetFileName(entry);
                if (name == "locks" || name == "bindings")
                    continue;
                result.Append(entry).Append(File.GetLastWriteTimeUtc(entry).Ticks).Append('|');
            }
            return result.ToString();
        }

        internal ServerBranch FindBranch(string name)
        {
            return Branches.FirstOrDefault(b => b.Name == name);
        }

        internal ServerBranch FindBranch(long id)
        {
            return Branches.FirstOrDefault(b => b.Id == id);
        }

        internal ServerChangeset FindChangeset(long id)
        {
            ServerChangeset result;
            return Changesets.TryGetValue(id, out result) ? result : null;
        }

        internal ServerRevision FindRevision(long id)
        {
            ServerRevision result;
            return Revisions.TryGetValue(id, out result) ? result : null;
        }

        // The changesets a changeset comes from, itself first.
        internal IEnumerable<ServerChangeset> Ancestry(ServerChangeset cset)
        {
            for (; cset != null; cset = FindChangeset(cset.ParentId))
                yield return cset;
        }

        void Load()
        {
            Dictionary<long, string> owners = new Dictionary<long, string>();
            foreach (string[] fields in ReadLines(Path.Combine(Dir, "owners")))
            {
                long cs;
                if (fields.Length >= 2 && long.TryParse(fields[0], out cs))
                    owners[cs] = fields[1];
            }

            // A changeset belongs to the first branch that lists it; its parent is the changeset
            // before it on that line.
            Dictionary<long, long> parents = new Dictionary<long, long>();
            Dictionary<long, ServerBranch> branchOf = new Dictionary<long, ServerBranch>();
            foreach (string[] fields in ReadLines(Path.Combine(Dir, "branches")))
            {
                ServerBranch branch = new ServerBranch() { Id = Branches.Count + 1, Name = fields[0] };
                long previous = -1;
                foreach (string field in fields.Skip(1))
                {
                    long cs = long.Parse(field);
                    if (!Directory.Exists(Path.Combine(Dir, field)))
                        throw new InvalidDataException(string.Format(
                            "Branch {0} of repository {1} names changeset {2}, which has no folder.",
                            branch.Name, Name, cs));

                    branch.Changesets.Add(cs);
                    if (!branchOf.ContainsKey(cs))
                    {
                        branchOf[cs] = branch;
                        parents[cs] = previous;
                    }
                    previous = cs;
                }
                Branches.Add(branch);
            }

            foreach (string[] fields in ReadLines(Path.Combine(Dir, "labels")))
            {
                if (fields.Length >= 2)
                    Labels[fields[0]] = long.Parse(fields[1]);
            }

            Dictionary<string, long> itemIds = new Dictionary<string, long>(StringComparer.Ordinal);
            long lastRevisionId = 0;

            // Ascending order keeps every id already given when a newer changeset is added.
            foreach (long csId in branchOf.Keys.OrderBy(id => id))
            {
                if (parents[csId] >= csId)
                    throw new InvalidDataException(string.Format(
                        "Changeset {0} of repository {1} must be numbered above its parent {2}.",
                        csId, Name, parents[csId]));

                string csDir = Path.Combine(Dir, csId.ToString());
                string owner;
                ServerChangeset cset = new ServerChangeset()
                {
                    Id = csId,
                    ParentId = parents[csId],
                    Branch = branchOf[csId],
                    Owner = owners.TryGetValue(csId, out owner) ? owner : "unknown",
                    UtcTimeStamp = Directory.GetLastWriteTimeUtc(csDir),
                };

                foreach (string[] fields in ReadLines(csDir + ".xlinks"))
                {
                    cset.Xlinks.Add(new ServerXlink()
                    {
                        Path = fields[0],
                        TargetRepository = fields[1],
                        TargetChangeset = long.Parse(fields[2]),
                        Writable = fields.Length > 3 && fields[3] == "writable",
                    });
                }

                ServerChangeset parent = FindChangeset(cset.ParentId);
                AddEntry(cset, parent, "/", csDir, itemIds, ref lastRevisionId);
                Changesets[csId] = cset;
            }

            foreach (KeyValuePair<string, long> item in itemIds)
                ItemPaths[item.Value] = item.Key;
        }

        // Children go first, so a directory gets a new revision when anything below it changed.
        ServerRevision AddEntry(
            ServerChangeset cset, ServerChangeset parent, string cmPath, string fsPath,
            Dictionary<string, long> itemIds, ref long lastRevisionId)
        {
            bool isRoot = cmPath == "/";
            bool isSymlink = !isRoot &&
                (File.GetAttributes(fsPath) & FileAttributes.ReparsePoint) != 0;

            ServerRevision rev = new ServerRevision();
            if (isSymlink)
            {
                rev.Type = EnumRevisionType.enSymLink;
                rev.SymlinkTarget = ReadLink(fsPath);
                rev.Size = Encoding.UTF8.GetByteCount(rev.SymlinkTarget);
                rev.Hash = HashOf(Encoding.UTF8.GetBytes(rev.SymlinkTarget));
            }
            else if (Directory.Exists(fsPath))
            {
                rev.Type = EnumRevisionType.enDirectory;
                StringBuilder childIds = new StringBuilder();
                foreach (string child in Directory.GetFileSystemEntries(fsPath)
                    .OrderBy(e => e, StringComparer.Ordinal))
                {
                    string childCmPath = (isRoot ? "/" : cmPath + "/") + Path.GetFileName(child);
                    if (cset.Xlinks.Any(x => x.Path == childCmPath))
                        continue;
                    ServerRevision childRev = AddEntry(
                        cset, parent, childCmPath, child, itemIds, ref lastRevisionId);
                    childIds.Append(childCmPath).Append(':').Append(childRev.Id).Append('|');
                }
                rev.Hash = HashOf(Encoding.UTF8.GetBytes(childIds.ToString()));
            }
            else
            {
                rev.Type = IsText(fsPath) ? EnumRevisionType.enText : EnumRevisionType.enBinary;
                rev.ContentPath = fsPath;
                rev.Size = new FileInfo(fsPath).Length;
                rev.Hash = FileHashes.Get(fsPath);
            }

            long itemId;
            if (!itemIds.TryGetValue(cmPath, out itemId))
            {
                itemId = itemIds.Count + 1;
                itemIds[cmPath] = itemId;
            }

            ServerRevision parentRev;
            if (parent != null && parent.Entries.TryGetValue(cmPath, out parentRev) &&
                parentRev.Type == rev.Type && parentRev.Hash == rev.Hash)
            {
                cset.Entries[cmPath] = parentRev;
                return parentRev;
            }

            rev.Id = ++lastRevisionId;
            rev.ItemId = itemId;
            rev.ParentId = parent != null && parent.Entries.TryGetValue(cmPath, out parentRev) ?
                parentRev.Id : -1;
            rev.Changeset = cset.Id;
            rev.BranchId = cset.Branch.Id;
            rev.Owner = cset.Owner;
            rev.UtcTimeStamp = cset.UtcTimeStamp;
            Revisions[rev.Id] = rev;
            cset.Entries[cmPath] = rev;
            return rev;
        }

        internal static string HashOf(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(data));
        }

        // A file with no zero byte in its first 8000 bytes is text.
        static bool IsText(string path)
        {
            byte[] buffer = new byte[8000];
            int read;
            using (FileStream stream = File.OpenRead(path))
                read = stream.Read(buffer, 0, buffer.Length);
            return Array.IndexOf(buffer, (byte)0, 0, read) < 0;
        }

        static string ReadLink(string path)
        {
            byte[] buffer = new byte[4096];
            long length = readlink(path, buffer, buffer.Length);
            if (length < 0)
                throw new IOException("Cannot read the symlink " + path);
            return Encoding.UTF8.GetString(buffer, 0, (int)length);
        }

        [DllImport("libc", SetLastError = true)]
        static extern long readlink(string path, byte[] buffer, long size);

        // Content hashes of snapshot files, kept while a file keeps its size and write time.
        static class FileHashes
        {
            internal static string Get(string path)
            {
                FileInfo info = new FileInfo(path);
                string key = path + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
                lock (mHashes)
                {
                    string hash;
                    if (mHashes.TryGetValue(key, out hash))
                        return hash;
                }

                string result = Codice.Client.BaseCommands.BaseServices.CalcFileHashCode(path);
                lock (mHashes)
                    mHashes[key] = result;
                return result;
            }

            static readonly Dictionary<string, string> mHashes = new Dictionary<string, string>();
        }
    }
}
