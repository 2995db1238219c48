/*
 * Reports success or failure for the BLE offline data update identified by the request id.
 */
namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages
{
    internal sealed class UpdateOfflineAuthDataByBleMessageReply
    {
        public string UpdateRequestId { get; }
        public bool Success { get; }

        public UpdateOfflineAuthDataByBleMessageReply(string updateRequestId, bool success)
        {
            UpdateRequestId = updateRequestId;
            Success = success;
        }
    }
}
