// Stand-in for the client library's workspace data: one workspace of the workspaces file.
using System;

namespace Codice.CM.Common
{
    public class WorkspaceInfo
    {
        public enum Type
        {
            Regular,
            FileSystem,
        }

        public string Name { get; }
        public string ClientPath { get; }
        public Guid Id { get; }
        public Type WorkspaceType { get; }

        // A workspace served as a file system is what this program calls dynamic.
        public bool IsDynamic { get { return WorkspaceType == Type.FileSystem; } }

        public WorkspaceInfo(string name, string clientPath)
            : this(name, clientPath, Guid.Empty, Type.Regular) { }

        public WorkspaceInfo(string name, string clientPath, Guid id, Type type)
        {
            Name = name;
            ClientPath = clientPath;
            Id = id;
            WorkspaceType = type;
        }

        // By id only: a workspace moved to another path is still the same workspace.
        public override bool Equals(object obj)
        {
            WorkspaceInfo other = obj as WorkspaceInfo;
            return other != null && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return Name + " (" + ClientPath + ")";
        }
    }
}
