using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing;

/// <summary>An advertising HWVault seen while discovery is running. <see cref="Address"/> keys the pair attempt.</summary>
internal sealed record DongleVaultCandidate(DongleAddress Address, string?  Name, int Rssi);

/// <summary>Single-pair outcome events to the GUI.</summary>
internal sealed record DonglePairProgress(
    DongleAddress Address,
    DonglePairStage Stage,
    string? Reason = null);
