/*
 * Pairing state notice. OtherVaultName stays null unless the sender supplies it.
 */
namespace SolriRio.Common.PubSubMessages.RangingDongle;

public sealed class RangingDonglePairingStateChangedMessage
{
    public RangingDonglePairingState State { get; init; }

    public string? OtherVaultName { get; init; }
}
