// Stand-in for the client library's errors: an error with a message key and its arguments, and
// the error for a permission the user lacks.
using System;

namespace Codice.CM.Common
{
    public class CmException : Exception
    {
        public string KeyMessage { get; }

        public CmException(string keyMessage, string message, params object[] arguments)
            : base(message)
        {
            KeyMessage = keyMessage;
            mArguments = arguments;
        }

        public object[] GetExceptionArguments()
        {
            return mArguments;
        }

        readonly object[] mArguments;
    }

    public class CmSecurityException : CmException
    {
        public CmSecurityException(string message)
            : base("PERMISSION_DENIED", message) { }
    }
}
