// Stand-in for the client library's binary reader and writer: little-endian values and
// length-prefixed UTF-8 strings over a stream, as BinaryReader and BinaryWriter give them.
// Closing either closes the stream.
using System.IO;
using System.Text;

namespace Codice.CM.Common.Serialization
{
    public class PlasticBinaryWriter : BinaryWriter
    {
        public PlasticBinaryWriter(Stream stream) : base(stream, Encoding.UTF8) { }

        public long Position { get { return BaseStream.Position; } }

        public void WriteByte(byte value) { Write(value); }
        public void WriteInt16(short value) { Write(value); }
        public void WriteInt32(int value) { Write(value); }
        public void WriteUInt32(uint value) { Write(value); }
        public void WriteInt64(long value) { Write(value); }
        public void WriteString(string value) { Write(value); }
    }

    public class PlasticBinaryReader : BinaryReader
    {
        public PlasticBinaryReader(Stream stream) : base(stream, Encoding.UTF8) { }
    }
}
