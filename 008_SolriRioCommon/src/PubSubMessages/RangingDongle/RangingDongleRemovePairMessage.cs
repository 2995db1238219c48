/*
 * Request naming one device id to unpair. DeviceId is empty when left unset.
 */
namespace SolriRio.Common.PubSubMessages.RangingDongle;

public sealed class RangingDongleRemovePairMessage
{
    public string DeviceId { get; init; } = string.Empty;
}
