using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing
{
    /// <summary>
    /// The vault a dongle was paired to from this workstation, keyed by the dongle's serial
    /// (<see cref="DonglePairingRecordStore.KeyOf"/>); the vault's details are filled in when it connects.
    /// </summary>
    internal sealed record DonglePairingRecord(
        string Key,
        DongleAddress VaultAddress,
        string? VaultName,
        string? VaultSerialNumber,
        string? FirmwareVersion,
        DateTimeOffset? LastConnectedUtc);
}
