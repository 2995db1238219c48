/*
 * Carries the recipient id to notify that provisioning is in progress.
 */
namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages
{
    internal sealed class ProvisioningInProgressMessage
    {
        public string RecipientId { get; set; }

        public ProvisioningInProgressMessage(string recipientId)
        {
            RecipientId = recipientId;
        }
    }
}
