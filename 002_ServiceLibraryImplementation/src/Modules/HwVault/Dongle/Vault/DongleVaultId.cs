using SolriRio.Common.HwVault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault
{
    /// <summary>
    /// How a dongle peer is named in the service: <c>dongle#</c> plus its 12 address hex.
    /// </summary>
    internal static class DongleVaultId
    {
        /// <summary>
        /// The address is written as 12 upper-case hex digits, zero-padded; address 0xA1B2C3 gives
        /// "dongle#000000A1B2C3".
        /// </summary>
        public static string For(ZALNELIO.SDK.Client.Connection.Dongle.Protocol.DongleAddress address) =>
            "dongle#" + address.Value.ToString("X12");

        /// <summary>True for a vault id the dongle connection owns, never the hub's.</summary>
        public static bool IsDongleVault(string vaultId) =>
            RangingDongleVaultId.IsDongleVault(vaultId);

        /// <summary>The peer address the id names, or <c>null</c> for a hub vault id.</summary>
        public static ZALNELIO.SDK.Client.Connection.Dongle.Protocol.DongleAddress? TryParseAddress(string vaultId)
        {
            // Hub vault ids never parse to an address.
            if (!IsDongleVault(vaultId))
                return null;

            // The prefix is cut off and the rest parsed; a malformed remainder yields whatever
            // TryParse returns.
            return ZALNELIO.SDK.Client.Connection.Dongle.Protocol.DongleAddress.TryParse(vaultId["dongle#".Length..]);
        }
    }
}
