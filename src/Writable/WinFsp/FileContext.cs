using System.IO;
using System.Security.AccessControl;

using PlasticFs.Writable.Tree;

namespace PlasticFs.Writable.WinFsp
{
    /// <summary>
    /// One open handle of the volume: the node it opened, the path it was opened by, the rights
    /// granted and the stream that backs its content once it is needed.
    /// </summary>
    internal class FileContext
    {
        internal enum Kind
        {
            Tree,
            Virtual,
            HistoryDirectory,
            HistoryFile,
            InfoFile,
            AnnotateFile,
            SpecFile,
            DotVirtual,
        }

        internal readonly Node Node;
        internal readonly Kind NodeKind;
        internal readonly FileSystemRights Rights;
        internal string Path;
        internal FileStream Stream;
        internal bool IsModified;

        internal FileContext(Node node, string path, Kind kind, FileSystemRights rights)
        {
            Node = node;
            Path = path;
            NodeKind = kind;
            Rights = rights;
        }
    }
}
