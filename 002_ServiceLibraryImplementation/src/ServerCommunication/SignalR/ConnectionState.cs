/*
 * States of the SignalR server connection, including refusals for an unapproved or unauthorized
 * workstation.
 */
namespace ServiceLibrary.Implementation.ServerCommunication.SignalR
{
    internal enum ConnectionState
    {
        Disconnected,
        Connected,
        Closed,
        Error,
        NotApproved,
        NotAuthorized,
        Connecting,
        Reconnecting
    }
}
