/*
 * Wraps a failed operation's COMException and copies its error code so callers can read it without
 * unwrapping.
 */
using System;
using System.Runtime.InteropServices;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Exceptions
{
    internal class VscOperationFailedException : Exception
    {
        public int ErrorCode { get; }

        public VscOperationFailedException(string message, COMException innerException) : base(message, innerException)
        {
            // A null inner exception leaves ErrorCode at 0 instead of failing.
            ErrorCode = innerException == null ? 0 : innerException.ErrorCode;
        }
    }
}
