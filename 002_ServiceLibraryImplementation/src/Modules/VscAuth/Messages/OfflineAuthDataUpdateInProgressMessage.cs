/*
 * Carries the recipient id to notify that an offline auth data update is in progress.
 */
namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages
{
    internal class OfflineAuthDataUpdateInProgressMessage
    {
        public string RecipientId { get; set; }

        public OfflineAuthDataUpdateInProgressMessage(string recipientId)
        {
            RecipientId = recipientId;
        }
    }
}
