/*
 * Describes a vault seen by a ranging dongle: its address, client id, optional name and signal
 * strength.
 */
namespace SolriRio.Common.PubSubMessages.RangingDongle
{
    public sealed class RangingDongleVaultCandidate
    {
        public string Address { get; init; } = string.Empty;

        /// <summary>Per-device BLE client identifier.</summary>
        public string Id { get; init; } = string.Empty;

        public string? Name { get; init; }

        public int Rssi { get; init; }
    }
}
