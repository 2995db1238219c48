/*
 * Carries a renewal request for Entra ID VSC authentication: sender, device, request id, VSC name,
 * PIN and token, all fixed at construction.
 */
using ServiceLibrary.Implementation.Modules.VscAuth.Enums;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages;

internal sealed class RenewEntraIdVscAuthMessage
{
    public string SenderId { get; }
    public string MobileDeviceId { get; }
    public string RenewRequestId { get; }
    public string VscName { get; }
    public string Pin { get; }
    public string Token { get; }

    public RenewEntraIdVscAuthMessage(string senderId, string mobileDeviceId, string renewRequestId, string vscName, string pin, string token)
    {
        SenderId = senderId;
        MobileDeviceId = mobileDeviceId;
        RenewRequestId = renewRequestId;
        VscName = vscName;
        Pin = pin;
        Token = token;
    }
}
