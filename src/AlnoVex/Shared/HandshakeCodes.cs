using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PlasticFs.AlnoVex.Shared
{
    /*
     * 
     * Defines the handshake that clients have to go through if they
     * want to connect to a transaction server.
     * 
     * Change the kVersion number if the basic mechanism changes in a
     * way that isn't backwards compatible.
     * 
     2:         '-Server--''-Client--'
     3:  16b    '"UNITY_*" | 'VCS'   '
     4:         '  4b Vers |4b Vers  '
     5:         '          |          '
     6:         '    OK    |   OK     '
     7:  20b    '"OK..."...|"OK"...  '
     8:         '^---Client Connected^'
     */
    public class HandshakeCodes
    {
        /// <summary>
        /// Sent as a 4-byte little-endian int right after the 16-byte name.
        /// </summary>
        public const int kVersion = 1;

        // This is the handshake that Views use to establish connection
        public const string kVirtualHandshakeName = "UNITY_VIRTUAL";
        public const string kAcceleratorHandshakeName = "UNITY_CACHE";
        public const string kFakeVCSHandshakeName = "FAKE_VCS";

        public const string kOKString = "OK";
        public const string kErrString = "ERR VERSION";

        /// <summary>
        /// ASCII-encoded and zero-padded up to size. Non-ASCII characters become '?'. Longer
        /// strings are not cut, so a name over 16 bytes would shift the version field.
        /// </summary>
        public static byte[] StringToPaddedArray(string s, int size)
        {
            List<byte> bytes = new List<byte>(System.Text.Encoding.ASCII.GetBytes(s));
            while (bytes.Count < size)
                bytes.Add(0);
            return bytes.ToArray();
        }

        public static byte[] CreateHandshakeWithVersion(
            string handshakeName,
            int version)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    // 16 bytes of name plus 4 bytes of version make 20 bytes in total.
                    bw.Write(StringToPaddedArray(handshakeName, 16));
                    bw.Write(version);
                    return ms.ToArray();
                }
            }
        }

        public static bool VerifyHandshakeResponse(byte[] response)
        {
            // The response must be exactly 20 bytes: "OK" followed by 18 zero bytes.
            return response.SequenceEqual(StringToPaddedArray(kOKString, 20));
        }
    }
}
