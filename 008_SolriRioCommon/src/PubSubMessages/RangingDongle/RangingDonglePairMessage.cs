/*
 * Request naming one address to pair. Address is empty when left unset.
 */
namespace SolriRio.Common.PubSubMessages.RangingDongle;

public sealed class RangingDonglePairMessage
{
    public string Address { get; init; } = string.Empty;
}
