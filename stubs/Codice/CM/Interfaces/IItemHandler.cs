// Stand-in for the client library's server calls: items (trees, revision content, history,
// annotation, locks, bindings files) and branches (by name or id, labels).
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Lock;
using Codice.CM.Common.Serialization;
using Codice.CM.WorkspaceServer.Lock;

namespace Codice.CM.Interfaces
{
    public interface IItemHandler
    {
        TreeContent GetTreeContent(RepositorySpec repSpec, long changesetId);
        RevisionInfo GetRevisionInfo(RepId repId, long itemId, long changesetId);
        void GetRevisionData(RepId repId, RevisionInfo revInfo, string outputFile);
        ItemHistory GetItemHistory(RepId repId, long itemId);
        List<AnnotatedLine> GetAnnotation(RepId repId, long revisionId);

        LockRule GetLockRule(string repName);
        void LockExtendedItems(RepId repId, ExtendedLockRepSource source, LockOptions options);
        void LockItems(RepId repId, LockRepSource source);
        void EditLockedItems(RepId repId, long branchId, LockRepItem[] items, EditLockType type);

        List<BindingsFileInfo> ListBindingsFiles(RepId repId);
        DataPacket DownloadBindingsFiles(RepId repId, List<string> names);
        void UploadBindingsFile(RepId repId, ObjectDataInfoWithSize data);
    }

    public interface IBranchHandler
    {
        BranchInfo GetBranchInfoByName(RepId repId, string name);
        BranchInfo GetBranchInfo(RepId repId, long branchId);
        long GetLabelChangeset(RepId repId, string label);
    }
}
