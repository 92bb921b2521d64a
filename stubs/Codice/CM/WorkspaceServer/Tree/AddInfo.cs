// Stand-in for the client library's description of an item to add to the changes tree, with the
// items to add below it.
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.WorkspaceServer.Tree
{
    public class AddInfo
    {
        public string Name { get; }
        public EnumItemType ItemType { get; }
        public int FsProtection { get; }
        public EnumRevisionType RevisionType { get; }
        public RevisionInfo RevInfo { get; set; }
        public List<AddInfo> Children { get; } = new List<AddInfo>();

        public AddInfo(
            string name, EnumItemType itemType, int fsProtection, EnumRevisionType revisionType)
        {
            Name = name;
            ItemType = itemType;
            FsProtection = fsProtection;
            RevisionType = revisionType;
        }

        public void Add(AddInfo child)
        {
            Children.Add(child);
        }
    }
}
