namespace SolriRio.Common.HwVault;

// Identity data of a hardware vault carried across the HwVault protocol.
// All three fields are immutable and copied between host and client;
// no transport behaviour lives here.
public sealed record HwVaultIpcVaultInfoDto(
    string SerialNumber,
    string FirmwareVersion,
    DateTimeOffset? DeviceTimeUtc);
