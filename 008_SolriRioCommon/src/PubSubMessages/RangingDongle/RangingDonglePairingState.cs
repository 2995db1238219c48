namespace SolriRio.Common.PubSubMessages.RangingDongle
{
    // UI-side verdict on the dongle's pairing inventory. Unknown covers the interval before the inventory is read. NoVault means the dongle has no paired vault. KnownPairedVault means the dongle is paired to the bound hardware vault.
    public enum RangingDonglePairingState
    {
        /// <summary>
        /// Unknown is 0, so a default verdict means the inventory has not been read yet.
        /// </summary>
        Unknown,
        NoVault,
        KnownPairedVault,
        OtherVault,
    }
}
