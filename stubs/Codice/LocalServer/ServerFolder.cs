// Stand-in for the version-control server itself: the folder named by client.conf's
// "serverfolder" key, one subfolder per repository (see README, "The server folder").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.LocalServer
{
    internal class ServerHeldLock
    {
        internal string Path;
        internal string Branch;
        internal string Holder;
        internal string Workspace;
    }

    internal static class ServerFolder
    {
        internal static string GetDir()
        {
            string dir = ClientConfig.Get().GetServerFolder();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                throw new CmException("SERVER_NOT_FOUND", string.Format(
                    "The server folder '{0}' (key serverfolder of client.conf) does not exist.", dir));
            return dir;
        }

        internal static ServerRepository GetRepository(string name)
        {
            string dir = Path.Combine(GetDir(), name ?? string.Empty);
            if (string.IsNullOrEmpty(name) || !Directory.Exists(dir))
                throw new CmException("REPOSITORY_NOT_FOUND", string.Format(
                    "The repository '{0}' does not exist.", name), name);

            string signature = ServerRepository.ReadSignature(dir);
            lock (mRepositories)
            {
                Loaded loaded;
                if (mRepositories.TryGetValue(dir, out loaded) && loaded.Signature == signature)
                    return loaded.Repository;

                loaded = new Loaded() { Signature = signature, Repository = new ServerRepository(name, dir) };
                mRepositories[dir] = loaded;
                return loaded.Repository;
            }
        }

        internal static ServerRepository GetRepository(RepId repId)
        {
            foreach (string dir in Directory.GetDirectories(GetDir()))
            {
                string name = Path.GetFileName(dir);
                if (ServerRepository.IdFromName(name).Equals(repId))
                    return GetRepository(name);
            }

            throw new CmException("REPOSITORY_NOT_FOUND", string.Format(
                "The repository with id {0} does not exist.", repId), repId);
        }

        internal static string GetCurrentUser()
        {
            return ClientConfig.Get().GetUser();
        }

        // Lock rules: one lockable pattern a line; "exclude BRANCH" lines name branches that
        // never lock. No file means the repository has no lock rule.
        internal static string[] ReadLockRules(ServerRepository rep)
        {
            string path = Path.Combine(rep.Dir, "lockrules");
            return File.Exists(path) ? File.ReadAllLines(path) : null;
        }

        // Held locks: "path branch holder [workspace]" a line.
        internal static List<ServerHeldLock> ReadLocks(ServerRepository rep)
        {
            return ServerRepository.ReadLines(Path.Combine(rep.Dir, "locks"))
                .Where(f => f.Length >= 3)
                .Select(f => new ServerHeldLock()
                {
                    Path = f[0],
                    Branch = f[1],
                    Holder = f[2],
                    Workspace = f.Length > 3 ? f[3] : null,
                }).ToList();
        }

        internal static void WriteLocks(ServerRepository rep, List<ServerHeldLock> locks)
        {
            File.WriteAllLines(Path.Combine(rep.Dir, "locks"), locks.Select(l =>
                string.Join("\t", new string[] { l.Path, l.Branch, l.Holder, l.Workspace }
                    .Where(f => f != null))));
        }

        internal static string GetBindingsDir(ServerRepository rep)
        {
            return Path.Combine(rep.Dir, "bindings");
        }

        // Locks are read, checked and written under this, so two lock requests never interleave.
        internal static readonly object LocksLock = new object();

        class Loaded
        {
            internal string Signature;
            internal ServerRepository Repository;
        }

        static readonly Dictionary<string, Loaded> mRepositories = new Dictionary<string, Loaded>();
    }
}
