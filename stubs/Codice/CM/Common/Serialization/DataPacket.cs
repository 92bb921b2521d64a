// Stand-in for the client library's packet of whole files sent in one answer, read back one
// file after the other.
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Common.Serialization
{
    public class DataPacket
    {
        public DataPacket(List<string> filePaths)
        {
            mFilePaths = filePaths;
        }

        public PacketFileReader GetReader()
        {
            return new PacketFileReader(mFilePaths);
        }

        readonly List<string> mFilePaths;
    }

    public class PacketFileReader
    {
        public class FileData
        {
            public byte[] Data;
        }

        internal PacketFileReader(List<string> filePaths)
        {
            mFilePaths = filePaths;
        }

        public bool Eof()
        {
            return mNext >= mFilePaths.Count;
        }

        // Reads the next file into fileData.Data (a bigger array replaces it when the file does
        // not fit) and returns its length.
        public int ReadFileData(ref FileData fileData)
        {
            byte[] content = File.ReadAllBytes(mFilePaths[mNext++]);
            if (fileData.Data == null || fileData.Data.Length < content.Length)
                fileData.Data = new byte[content.Length];

            content.CopyTo(fileData.Data, 0);
            return content.Length;
        }

        public void CloseRead()
        {
            mNext = mFilePaths.Count;
        }

        readonly List<string> mFilePaths;
        int mNext;
    }
}
