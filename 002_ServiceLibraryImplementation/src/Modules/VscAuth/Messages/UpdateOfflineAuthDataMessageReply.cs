/*
 * Reports success or failure for one offline auth data update, keyed by device and request id.
 */
namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages;

internal sealed class UpdateOfflineAuthDataMessageReply
{
    public string MobileDeviceId { get; }
    public string UpdateRequestId { get; }
    public bool Success { get; }

    public UpdateOfflineAuthDataMessageReply(string mobileDeviceId, string updateRequestId, bool success)
    {
        MobileDeviceId = mobileDeviceId;
        UpdateRequestId = updateRequestId;
        Success = success;
    }
}
