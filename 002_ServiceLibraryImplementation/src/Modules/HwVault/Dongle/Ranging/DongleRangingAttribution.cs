using ZALNELIO.SDK.Client.Management;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Ranging
{
    /// <summary>
    /// The vault a ranging reading on the dongle's link belongs to
    /// </summary>
    internal sealed record DongleRangedVault(string VaultId);

    /// <summary>
    /// The dongle ranges only its armed peer, so a reading is the tracked vault's while the link is
    /// armed on the tracked vault's address and the manager knows that vault as paired
    /// </summary>
    internal static class DongleRangingAttribution
    {
        /// <summary>
        /// Null when no session is open, nothing is tracked, the arm points elsewhere, or the
        /// manager has no pairing for the tracked vault
        /// </summary>
        public static DongleRangedVault? Resolve(IDongleSessionHost host, IDongleVaultStatus vaults, IHwVaultManager hwVaultManager)
        {
            if (host.Session is null || vaults.Tracked is not { } tracked)
                return null;

            if (host.Link.Armed is not { } armed || !armed.SameDevice(tracked.Address))
                return null;

            return hwVaultManager.GetVaultId(tracked.VaultId) is null ? null : new DongleRangedVault(tracked.VaultId);
        }
    }
}
