// Stand-in for the client library's xlink as a workspace sees it: the target changeset, whether it
// is writable, its branch expansion rules, and whether its target could not be found.
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Commands.Xlinks
{
    public class ClientXlink : Xlink
    {
        public Guid GUID { get; set; }
        public string Name { get; set; }
        public Guid ChangesetGuid { get; set; }
        public long ChangesetId { get; set; }
        public bool Writable { get; set; }
        public bool IsUnresolved { get; set; }
        public List<ExpansionRule> ExpansionRules { get; set; } = new List<ExpansionRule>();
    }
}
