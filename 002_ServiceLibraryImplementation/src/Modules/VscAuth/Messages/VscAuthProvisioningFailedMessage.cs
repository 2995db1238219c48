/*
 * Reports a provisioning failure for one mobile device with an enumerated reason. The device id
 * can be changed later; the reason cannot.
 */
using ServiceLibrary.Implementation.Modules.VscAuth.Enums;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages
{
    internal sealed class VscAuthProvisioningFailedMessage
    {
        public string MobileDeviceId { get; set; }
        public VscProvisioningErrorCode ErrorCode { get; }

        public VscAuthProvisioningFailedMessage(string mobileDeviceId, VscProvisioningErrorCode errorCode)
        {
            MobileDeviceId = mobileDeviceId;
            ErrorCode = errorCode;
        }
    }
}
