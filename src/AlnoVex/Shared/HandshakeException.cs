/*
 * Thrown when a server's handshake reply is missing, late or does not match.
 */
using System;

namespace PlasticFs.AlnoVex.Shared
{
    public class HandshakeException : Exception
    {
        public HandshakeException(string message) : base(message)
        {
        }

        public HandshakeException()
        {
        }
    }
}
