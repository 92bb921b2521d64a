// Stand-in for the client library's bindings-file carriers: a block of data to upload, and a
// bindings file as the server lists it.
namespace Codice.CM.Common
{
    public class ObjectDataInfoWithSize
    {
        public byte[] Data;
        public int Length;
        public bool bLastSegment;
    }

    public class BindingsFileInfo
    {
        public string Name { get; set; }
        public ulong Size { get; set; }
    }
}
