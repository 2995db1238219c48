/*
 * Exception types raised by the server communication code. Only ServerActionException adds a
 * property, ErrorCode, which callers match on, as with workstation_not_approved.
 */
using System;

namespace ServiceLibrary.Implementation.ServerCommunication.Exceptions
{
    internal class ConnectionAlreadyStartedException : Exception
    {
        public ConnectionAlreadyStartedException() { }
    }

    internal class SignalRConnectionIdUnavailableException : Exception
    {
        public SignalRConnectionIdUnavailableException() { }
    }

    internal class ServerNotConnectedException : Exception
    {
        public ServerNotConnectedException() { }
    }

    internal class WebApiRequestFailedException: Exception
    {
        public WebApiRequestFailedException(string message) : base(message) { }
    }

    internal class ServerActionException : Exception
    {
        /// <summary>
        /// Defaults to empty so pattern matches on the code never meet null.
        /// </summary>
        public string ErrorCode { get; set; } = string.Empty;

        public ServerActionException() : base() { }

        /// <summary>
        /// The code is kept in ErrorCode and also prefixed to the message, so code x with text y
        /// gives (x) y.
        /// </summary>
        public ServerActionException(string errorCode, string message) : base($"({errorCode}) {message}") 
        {
            ErrorCode = errorCode;
        }
    }
}
