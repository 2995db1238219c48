using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing;

/// <summary>
/// What the app knows about a dongle's bonds, translated into the states a user can act on.
/// </summary>
internal enum DonglePairingStateKind
{
    /// <summary>
    /// The dongle has not reported a presence snapshot with the bond fields. The default for a hardware vault
    /// until the dongle says otherwise.
    /// </summary>
    Unknown,

    /// <summary>This vault's address is bonded and armed: nothing for the user to do.</summary>
    Paired,

    /// <summary>Bonded, but not the key the dongle will autoconnect to.</summary>
    Bonded,

    /// <summary>Not bonded: pairing is offered.</summary>
    Unpaired,

    /// <summary>
    /// All bond slots are occupied, and none of them is this vault.
    /// </summary>
    PoolFull,

    /// <summary>
    /// Another vault holds the autoconnect.
    /// </summary>
    ArmedForAnotherVault
}

/// <param name="Kind">What the vault currently is.</param>
/// <param name="OtherVault">The armed address, when <see cref="Kind"/> is <see cref="DonglePairingStateKind.ArmedForAnotherVault"/>.</param>
/// <param name="OtherVaultName">
/// That address's name as the app knows it from its own records (null if unknown),
/// so the page can name the other vault rather than describing an address.
/// </param>
internal sealed record DonglePairingState(
    DonglePairingStateKind Kind,
    DongleAddress? OtherVault = null,
    string? OtherVaultName = null)
{
    /// <summary>
    /// The seed for a vault whose dongle has not reported.
    /// </summary>
    public static DonglePairingState Unknown { get; } = new(DonglePairingStateKind.Unknown);
}
