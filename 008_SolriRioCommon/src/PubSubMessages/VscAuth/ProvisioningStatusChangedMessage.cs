/*
 * Status update for one user's provisioning. It holds the user name, a VscProvisioningStatus and a
 * free-text message, all settable after construction.
 */
using SolriRio.Common.Enums;

namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public class ProvisioningStatusChangedMessage
    {
        public string Username { get; set; }

        public VscProvisioningStatus Status { get; set; }

        public string Message { get; set; }

        public ProvisioningStatusChangedMessage(string username, VscProvisioningStatus status, string message)
        {
            Username = username;
            Status = status;
            Message = message;
        }
    }
}
