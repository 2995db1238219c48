/*
 * Lists the outcomes of connecting to a server. Disconnected is zero, so it is the default value.
 */
namespace SolriRio.Common.Enums
{
    public enum ConnectToServerResult
    {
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
