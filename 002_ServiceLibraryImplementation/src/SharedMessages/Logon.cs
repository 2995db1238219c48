// Messages between the phone and this workstation, relayed by the server as TransferDataObjects:
// their full type names are the DataType on the wire, so namespace and names must stay as they are.
namespace Valvavan.SharedMessages.Logon
{
    public record UnlockWithPasswordSharedMessage(string SenderId, string UnlockRequestId, string RoutingId, string Username, string Password);

    public record UnlockWithVscSharedMessage(string SenderId, string UnlockRequestId, string RoutingId, string MobileDeviceId,
        string Pin, string Username, string Domain, bool WaitOfflinePasswordUpdate);

    public record UnlockResultSharedMessage(string UnlockRequestId, bool Success);
}
