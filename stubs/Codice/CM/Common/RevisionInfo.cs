// Stand-in for the client library's revision data: what the server tells of one revision.
using System;

namespace Codice.CM.Common
{
    public enum EnumRevisionType
    {
        enText,
        enBinary,
        enDirectory,
        enSymLink,
        // An added item whose type is taken from what is on disk.
        FromWorkspace,
    }

    public sealed class SEID
    {
        public string Data { get; }
        public bool IsGroup { get; }

        public SEID(string data, bool isGroup)
        {
            Data = data;
            IsGroup = isGroup;
        }

        public override bool Equals(object obj)
        {
            SEID other = obj as SEID;
            return other != null && other.Data == Data && other.IsGroup == IsGroup;
        }

        public override int GetHashCode()
        {
            return (Data ?? string.Empty).GetHashCode();
        }
    }

    public class RevisionInfo
    {
        public long Id { get; set; }
        public long ItemId { get; set; }
        public long ParentId { get; set; }
        public long BranchId { get; set; }
        public long Changeset { get; set; }
        public RepId RepId { get; set; }
        public long Size { get; set; }
        public string Hash { get; set; }
        public EnumRevisionType Type { get; set; }
        public SEID Owner { get; set; }
        public DateTime UtcTimeStamp { get; set; }
        public bool CheckedOut { get; set; }
    }
}
