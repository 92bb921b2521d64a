// Stand-in for the client library's history of an item (its revisions, oldest first) and its
// annotation of a revision (who brought each line, and when).
using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    public class ItemHistory
    {
        public List<HistoryRevision> Revisions { get; } = new List<HistoryRevision>();
    }

    public class HistoryRevision
    {
        public long Id { get; set; }
        public long ParentRevisionId { get; set; }
        public long ChangeSet { get; set; }
        public RepId RepId { get; set; }
        public int Size { get; set; }
        public string Hash { get; set; }
        public EnumRevisionType Type { get; set; }
        public SEID Owner { get; set; }
        public DateTime LocalTimeStamp { get; set; }
    }

    public class AnnotatedLine
    {
        public string Author { get; set; }
        // The changeset that brought the line.
        public string Id { get; set; }
        public string Branch { get; set; }
        // Days since that changeset.
        public string Days { get; set; }
        // The line with its end of line.
        public string Code { get; set; }
    }

    public class RevSpec
    {
        public long itemId;
        public long changesetNumber = -1;
        public string brName;
        public string lbName;
        public RepositorySpec repSpec;
    }
}
