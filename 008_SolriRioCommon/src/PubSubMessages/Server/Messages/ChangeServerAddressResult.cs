/*
 * Lists the outcomes of changing the server address. Success is zero, so it is the default value.
 */
namespace SolriRio.Common.PubSubMessages.Server.Messages
{
    public enum ChangeServerAddressResult
    {
        Success,
        ConnectionTimedOut,
        NotApproved,
        UnknownError,
        NetworkUnavailable,
        ServerAddressIsEmpty,
        NotAuthorized
    }
}
