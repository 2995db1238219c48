/*
 * Immutable request naming one provisioning pair id whose passwordless authentication is to be
 * disabled.
 */
namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public sealed class DisablePasswordlessAuthMessage
    {
        public string ProvisioningPairId { get; }

        public DisablePasswordlessAuthMessage(string provisioningPairId)
        {
            ProvisioningPairId = provisioningPairId;
        }
    }
}
