/*
 * Reports whether a renewal or update request for one mobile device succeeded, keyed by the
 * request id given.
 */
namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages
{
    internal sealed class RenewVscAuthMessageReply
    {
        public string MobileDeviceId { get; }
        public string UpdateRequestId { get; }
        public bool Success { get; }

        public RenewVscAuthMessageReply(string mobileDeviceId, string updateRequestId, bool success)
        {
            MobileDeviceId = mobileDeviceId;
            UpdateRequestId = updateRequestId;
            Success = success;
        }
    }
}
