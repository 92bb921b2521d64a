// Stand-in for the version-control server's answers to the item and branch calls, computed from
// the server folder (ServerFolder, ServerRepository).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Lock;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer.Lock;

namespace Codice.LocalServer
{
    internal class LocalServerHandler : IItemHandler, IBranchHandler
    {
        internal static RevisionInfo ToRevisionInfo(ServerRepository rep, ServerRevision rev)
        {
            return new RevisionInfo()
            {
                Id = rev.Id,
                ItemId = rev.ItemId,
                ParentId = rev.ParentId,
                BranchId = rev.BranchId,
                Changeset = rev.Changeset,
                RepId = rep.Id,
                Size = rev.Size,
                Hash = rev.Hash,
                Type = rev.Type,
                Owner = new SEID(rev.Owner, false),
                UtcTimeStamp = rev.UtcTimeStamp,
            };
        }

        TreeContent IItemHandler.GetTreeContent(RepositorySpec repSpec, long changesetId)
        {
            ServerRepository rep = ServerFolder.GetRepository(repSpec.Name);
            return new TreeContent()
            {
                ChangesetId = changesetId,
                RepSpec = repSpec,
                Tree = BuildTree(rep, repSpec.Server, GetChangeset(rep, changesetId), 0),
            };
        }

        static TreeNode BuildTree(ServerRepository rep, string server, ServerChangeset cset, int depth)
        {
            Dictionary<string, TreeNode> nodes = new Dictionary<string, TreeNode>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, ServerRevision> entry in cset.Entries)
            {
                TreeNode node = new TreeNode()
                {
                    Name = entry.Key == "/" ? string.Empty : entry.Key.Substring(entry.Key.LastIndexOf('/') + 1),
                    RevInfo = ToRevisionInfo(rep, entry.Value),
                };
                nodes[entry.Key] = node;
                if (entry.Key != "/")
                    nodes[ParentPath(entry.Key)].Children.Add(node);
            }

            foreach (ServerXlink xlink in cset.Xlinks)
            {
                TreeNode parent;
                if (!nodes.TryGetValue(ParentPath(xlink.Path), out parent))
                    continue;
                parent.Children.Add(BuildXlinkNode(rep, server, cset, xlink, depth));
            }

            return nodes["/"];
        }

        static TreeNode BuildXlinkNode(
            ServerRepository rep, string server, ServerChangeset cset, ServerXlink xlink, int depth)
        {
            ClientXlink clientXlink = new ClientXlink()
            {
                RepSpec = new RepositorySpec() { Name = xlink.TargetRepository, Server = server },
                Name = xlink.Path,
                GUID = ServerRepository.ChangesetGuid(rep.Name + ":" + xlink.Path, 0),
                ChangesetGuid = ServerRepository.ChangesetGuid(xlink.TargetRepository, xlink.TargetChangeset),
                ChangesetId = xlink.TargetChangeset,
                Writable = xlink.Writable,
            };

            TreeNode result = null;
            try
            {
                ServerRepository target = ServerFolder.GetRepository(xlink.TargetRepository);
                // Deep enough for any real chain of xlinks; a loop of xlinks stops here.
                if (depth < 32)
                    result = BuildTree(target, server, GetChangeset(target, xlink.TargetChangeset), depth + 1);
            }
            catch (CmException)
            {
            }

            if (result == null)
            {
                clientXlink.IsUnresolved = true;
                result = new TreeNode()
                {
                    RevInfo = new RevisionInfo() { Id = -1, ItemId = -1, ParentId = -1, Changeset = -1,
                        BranchId = -1, Type = EnumRevisionType.enDirectory, RepId = RepId.Invalid },
                };
            }

            result.Name = xlink.Path.Substring(xlink.Path.LastIndexOf('/') + 1);
            result.Xlink = clientXlink;
            return result;
        }

        static string ParentPath(string cmPath)
        {
            int index = cmPath.LastIndexOf('/');
            return index == 0 ? "/" : cmPath.Substring(0, index);
        }

        static ServerChangeset GetChangeset(ServerRepository rep, long changesetId)
        {
            ServerChangeset cset = rep.FindChangeset(changesetId);
            if (cset == null)
                throw new CmException("CHANGESET_NOT_FOUND", string.Format(
                    "The changeset {0} does not exist in repository {1}.", changesetId, rep.Name),
                    changesetId, rep.Name);
            return cset;
        }

        RevisionInfo IItemHandler.GetRevisionInfo(RepId repId, long itemId, long changesetId)
        {
            ServerRepository rep = ServerFolder.GetRepository(repId);
            ServerChangeset cset = rep.FindChangeset(changesetId);
            string path;
            ServerRevision rev;
            if (cset == null || !rep.ItemPaths.TryGetValue(itemId, out path) ||
                !cset.Entries.TryGetValue(path, out rev))
                return null;
            return ToRevisionInfo(rep, rev);
        }

        void IItemHandler.GetRevisionData(RepId repId, RevisionInfo revInfo, string outputFile)
        {
            ServerRevision rev = GetRevision(ServerFolder.GetRepository(repId), revInfo.Id);

            if (rev.Type == EnumRevisionType.enSymLink)
                File.WriteAllText(outputFile, rev.SymlinkTarget);
            else
                File.Copy(rev.ContentPath, outputFile, true);
        }

        static ServerRevision GetRevision(ServerRepository rep, long revId)
        {
            ServerRevision rev = rep.FindRevision(revId);
            if (rev == null)
                throw new CmException("REVISION_NOT_FOUND", string.Format(
                    "The revision {0} does not exist in repository {1}.", revId, rep.Name),
                    revId, rep.Name);
            return rev;
        }

        ItemHistory IItemHandler.GetItemHistory(RepId repId, long itemId)
        {
            ServerRepository rep = ServerFolder.GetRepository(repId);
            ItemHistory result = new ItemHistory();
            foreach (ServerRevision rev in rep.Revisions.Values.Where(r => r.ItemId == itemId).OrderBy(r => r.Id))
            {
                result.Revisions.Add(new HistoryRevision()
                {
                    Id = rev.Id,
                    ParentRevisionId = rev.ParentId,
                    ChangeSet = rev.Changeset,
                    RepId = rep.Id,
                    Size = (int)rev.Size,
                    Hash = rev.Hash,
                    Type = rev.Type,
                    Owner = new SEID(rev.Owner, false),
                    LocalTimeStamp = rev.UtcTimeStamp.ToLocalTime(),
                });
            }
            return result;
        }

        // Each line goes to the oldest revision, along the item's parent revisions, from which
        // it came unchanged.
        List<AnnotatedLine> IItemHandler.GetAnnotation(RepId repId, long revisionId)
        {
            ServerRepository rep = ServerFolder.GetRepository(repId);
            List<ServerRevision> chain = new List<ServerRevision>();
            for (ServerRevision rev = GetRevision(rep, revisionId); rev != null; rev = rep.FindRevision(rev.ParentId))
                chain.Insert(0, rev);

            List<string> lines = new List<string>();
            List<ServerRevision> owners = new List<ServerRevision>();
            foreach (ServerRevision rev in chain)
            {
                List<string> newLines = SplitLines(rev);
                List<ServerRevision> newOwners = Enumerable.Repeat(rev, newLines.Count).ToList();
                foreach (KeyValuePair<int, int> match in CommonLines(lines, newLines))
                    newOwners[match.Value] = owners[match.Key];
                lines = newLines;
                owners = newOwners;
            }

            DateTime now = DateTime.UtcNow;
            return lines.Select((line, i) => new AnnotatedLine()
            {
                Author = owners[i].Owner,
                Id = owners[i].Changeset.ToString(),
                Branch = rep.FindBranch(owners[i].BranchId).Name,
                Days = ((int)(now - owners[i].UtcTimeStamp).TotalDays).ToString(),
                Code = line,
            }).ToList();
        }

        static List<string> SplitLines(ServerRevision rev)
        {
            string text = rev.Type == EnumRevisionType.enSymLink ?
                rev.SymlinkTarget : File.ReadAllText(rev.ContentPath);
            List<string> result = new List<string>();
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\n')
                    continue;
                result.Add(text.Substring(start, i + 1 - start));
                start = i + 1;
            }
            if (start < text.Length)
                result.Add(text.Substring(start));
            return result;
        }

        // The longest common subsequence of two line lists, as pairs of indexes (old, new).
        static List<KeyValuePair<int, int>> CommonLines(List<string> a, List<string> b)
        {
            int[,] lengths = new int[a.Count + 1, b.Count + 1];
            for (int i = a.Count - 1; i >= 0; i--)
                for (int j = b.Count - 1; j >= 0; j--)
                    lengths[i, j] = a[i] == b[j] ?
                        lengths[i + 1, j + 1] + 1 : Math.Max(lengths[i + 1, j], lengths[i, j + 1]);

            List<KeyValuePair<int, int>> result = new List<KeyValuePair<int, int>>();
            for (int i = 0, j = 0; i < a.Count && j < b.Count;)
            {
                if (a[i] == b[j])
                    result.Add(new KeyValuePair<int, int>(i++, j++));
                else if (lengths[i + 1, j] >= lengths[i, j + 1])
                    i++;
                else
                    j++;
            }
            return result;
        }

        LockRule IItemHandler.GetLockRule(string repName)
        {
            string[] lines = ServerFolder.ReadLockRules(ServerFolder.GetRepository(repName));
            if (lines == null)
                return null;

            LockRule result = new LockRule();
            StringBuilder rules = new StringBuilder();
            foreach (string line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                if (line.StartsWith("exclude "))
                    result.ExcludedBranches.Add(line.Substring("exclude ".Length).Trim());
                else
                    rules.Append(line).Append('\n');
            }
            result.Rules = rules.ToString();
            return result;
        }

        void IItemHandler.LockExtendedItems(RepId repId, ExtendedLockRepSource source, LockOptions options)
        {
            Lock(repId, source.BranchId, source.WorkspaceName, source.LockItems.Select(i => i.CmPath));
        }

        void IItemHandler.LockItems(RepId repId, LockRepSource source)
        {
            Lock(repId, source.BranchId, source.WorkspaceName, source.LockItems.Select(i => i.CmPath));
        }

        // All or nothing: an item held by another user refuses the whole request, naming the holder.
        static void Lock(RepId repId, long branchId, string workspace, IEnumerable<string> cmPaths)
        {
            ServerRepository rep = ServerFolder.GetRepository(repId);
            string user = ServerFolder.GetCurrentUser();
            ServerBranch branch = rep.FindBranch(branchId);
            string branchName = branch != null ? branch.Name : "-";

            lock (ServerFolder.LocksLock)
            {
                List<ServerHeldLock> locks = ServerFolder.ReadLocks(rep);
                List<string> toAdd = new List<string>();
                foreach (string cmPath in cmPaths)
                {
                    ServerHeldLock held = locks.FirstOrDefault(l => l.Path == cmPath);
                    if (held == null)
                    {
                        toAdd.Add(cmPath);
                        continue;
                    }

                    if (held.Holder == user)
                        continue;

                    throw new CmException("ITEMS_ALREADY_LOCKED", string.Format(
                        "The item {0} is locked by {1} on branch {2}.", cmPath, held.Holder, held.Branch),
                        ItemsLocker.BuildLockHolder(held.Holder, held.Workspace ?? string.Empty),
                        cmPath, held.Branch);
                }

                foreach (string cmPath in toAdd)
                {
                    locks.Add(new ServerHeldLock()
                    {
                        Path = cmPath, Branch = branchName, Holder = user, Workspace = workspace,
                    });
                }
                ServerFolder.WriteLocks(rep, locks);
            }
        }

        void IItemHandler.EditLockedItems(RepId repId, long branchId, LockRepItem[] items, EditLockType type)
        {
            ServerRepository rep = ServerFolder.GetRepository(repId);
            string user = ServerFolder.GetCurrentUser();
            ServerBranch branch = rep.FindBranch(branchId);

            lock (ServerFolder.LocksLock)
            {
                List<ServerHeldLock> locks = ServerFolder.ReadLocks(rep);
                locks.RemoveAll(l => l.Holder == user &&
                    (branch == null || l.Branch == branch.Name) &&
                    items.Any(i => l.Path == i.CmPath ||
                        (type == EditLockType.UnLockRec && l.Path.StartsWith(i.CmPath.TrimEnd('/') + "/"))));
                ServerFolder.WriteLocks(rep, locks);
            }
        }

        List<BindingsFileInfo> IItemHandler.ListBindingsFiles(RepId repId)
        {
            string dir = ServerFolder.GetBindingsDir(ServerFolder.GetRepository(repId));
            if (!Directory.Exists(dir))
                return new List<BindingsFileInfo>();

            return Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new BindingsFileInfo() { Name = Path.GetFileName(f), Size = (ulong)new FileInfo(f).Length })
                .ToList();
        }

        DataPacket IItemHandler.DownloadBindingsFiles(RepId repId, List<string> names)
        {
            string dir = ServerFolder.GetBindingsDir(ServerFolder.GetRepository(repId));
            return new DataPacket(names.Select(n => Path.Combine(dir, n)).ToList());
        }

        void IItemHandler.UploadBindingsFile(RepId repId, ObjectDataInfoWithSize data)
        {
            string dir = ServerFolder.GetBindingsDir(ServerFolder.GetRepository(repId));
            Directory.CreateDirectory(dir);
            using (FileStream stream = new FileStream(
                Path.Combine(dir, Guid.NewGuid() + ".bindings"), FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(data.Data, 0, data.Length);
            }
        }

        BranchInfo IBranchHandler.GetBranchInfoByName(RepId repId, string name)
        {
            return ToBranchInfo(ServerFolder.GetRepository(repId).FindBranch(name));
        }

        BranchInfo IBranchHandler.GetBranchInfo(RepId repId, long branchId)
        {
            return ToBranchInfo(ServerFolder.GetRepository(repId).FindBranch(branchId));
        }

        long IBranchHandler.GetLabelChangeset(RepId repId, string label)
        {
            long result;
            return ServerFolder.GetRepository(repId).Labels.TryGetValue(label, out result) ? result : -1;
        }

        static BranchInfo ToBranchInfo(ServerBranch branch)
        {
            if (branch == null)
                return null;
            return new BranchInfo() { Id = branch.Id, Name = branch.Name, Changeset = branch.Head };
        }
    }
}
