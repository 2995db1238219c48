/*
 * Named result codes for a server connection attempt, numbered from zero.
 */
namespace SolriRio.Common.PubSubMessages.Server.Messages
{
    public enum ConnectToServerResult
    {
        /// <summary>
        /// Zero, so an unset result reads as Disconnected.
        /// </summary>
        Disconnected,
        Connected,
        Error,
        NotApproved,
        NotAuthorized,
        AlreadyStarted,
        AddressIsEmpty,
        NetworkUnavailable
    }
}
