/*
 * Empty request. RangingDongleUseArmedVaultReply answers it with a Done flag.
 */
namespace SolriRio.Common.PubSubMessages.RangingDongle;

public sealed class RangingDongleUseArmedVaultMessage
{
}
