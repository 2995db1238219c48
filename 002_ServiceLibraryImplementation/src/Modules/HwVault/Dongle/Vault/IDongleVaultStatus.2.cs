using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing;
using System;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault
{
    /// <summary>
    /// The dongle peer the service is told about as a vault.
    /// </summary>
    internal sealed record DongleTrackedVault(string VaultId, DongleAddress Address, string Name);

    /// <summary>
    /// What the seam knows of the single ranging vault it tracks, which the desktop reaches for the
    /// tray and for telling a vault the seam holds from one Windows does
    /// </summary>
    internal interface IDongleVaultStatus
    {
        /// <summary>
        /// This describes a single vault; there is no place here for a second ranging vault.
        /// </summary>
        DongleTrackedVault Tracked { get; }

        /// <summary>
        /// The event carries no payload; a handler re-reads Tracked and asks by id as needed.
        /// </summary>
        event EventHandler Changed;

        /// <summary>
        /// Whether the tracked vault's self-report carries its bond-lost flag. Keyed because
        /// answering for the wrong vault colours the wrong card
        /// </summary>
        bool IsBondLost(string windowsDeviceId);

        /// <summary>
        /// The pairing record for a tracked vault, so the desktop can draw the dongle's line on the
        /// card. Null when the vault is not tracked or has no record
        /// </summary>
        DonglePairingRecord? RecordFor(string windowsDeviceId);
    }
}
