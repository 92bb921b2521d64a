// Stand-in for the client library's mount points: the workspace root mount and one mount per xlink
// below it, each id chained to its parent's, with the repository and the path where it is mounted.
using System;

using Codice.CM.Common;

namespace Codice.CM.Common.Mount
{
    public sealed class MountPointId
    {
        public static readonly MountPointId WORKSPACE_ROOT = new MountPointId(Guid.Empty, null);

        public Guid Id { get; }
        public MountPointId Parent { get; }
        public bool IsRoot { get { return Parent == null; } }

        MountPointId(Guid id, MountPointId parent)
        {
            Id = id;
            Parent = parent;
        }

        public static MountPointId BuildForXlink(Guid xlinkGuid, MountPointId parent)
        {
            return new MountPointId(xlinkGuid, parent);
        }

        public override bool Equals(object obj)
        {
            MountPointId other = obj as MountPointId;
            return other != null && other.Id == Id && Equals(other.Parent, Parent);
        }

        public override int GetHashCode()
        {
            return Parent == null ? Id.GetHashCode() : Id.GetHashCode() * 31 ^ Parent.GetHashCode();
        }

        public override string ToString()
        {
            return IsRoot ? "root" : Parent + "/" + Id;
        }
    }

    public sealed class MountPoint
    {
        public MountPointId Id { get; }
        public RepositorySpec RepSpec { get; }

        public MountPoint(MountPointId id, RepositorySpec repSpec)
        {
            Id = id;
            RepSpec = repSpec;
        }
    }

    public sealed class MountPointWithPath
    {
        public MountPoint Mount { get; }
        public string MountPath { get; }

        public MountPointId Id { get { return Mount.Id; } }
        public RepositorySpec RepSpec { get { return Mount.RepSpec; } }
        public bool IsRoot { get { return Mount.Id.IsRoot; } }
        public bool IsWorkspaceRoot { get { return Mount.Id.IsRoot && MountPath == "/"; } }

        public MountPointWithPath(MountPointId id, RepositorySpec repSpec, string mountPath)
        {
            Mount = new MountPoint(id, repSpec);
            MountPath = mountPath;
        }

        public static MountPointWithPath BuildWorkspaceRootMountPoint(RepositorySpec repSpec)
        {
            return new MountPointWithPath(MountPointId.WORKSPACE_ROOT, repSpec, "/");
        }

        // "/a/b/c" under the mount "/a" is "/b/c" in the mounted repository.
        public string GetRelativeCmPath(string cmPath)
        {
            if (MountPath == "/" || string.IsNullOrEmpty(MountPath))
                return cmPath;

            if (cmPath.Length == MountPath.Length)
                return "/";

            return cmPath.Substring(MountPath.Length);
        }

        public override string ToString()
        {
            return MountPath + " (" + RepSpec + ")";
        }
    }
}
