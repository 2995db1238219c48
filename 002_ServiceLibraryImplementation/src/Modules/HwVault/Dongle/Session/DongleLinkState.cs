using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;

/// <summary>
/// The BLE link facts the session supervisor observes and asks about.
/// Immutable snapshots: a change is a new value.
/// </summary>
internal sealed record DongleLinkState(
    DongleAddress? Armed,
    bool Relay,
    int RelayMax,
    DongleAddress? ForeignPeer,
    bool BondLost,
    bool IsRead = false)
{
    /// <summary>No device armed, relay off, nothing foreign, bond intact.</summary>
    public static DongleLinkState Closed { get; } = new(null, false, 0, null, false);
}
