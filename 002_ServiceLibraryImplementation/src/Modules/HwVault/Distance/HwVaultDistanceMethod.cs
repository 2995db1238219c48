namespace ServiceLibrary.Implementation.Modules.HwVault.Distance
{
    // The distance-measurement method
    //
    // Rssi is the proxy the vault firmware advertises. ChannelSounding is a measured method
    public enum HwVaultDistanceMethod
    {
        /// <summary>
        /// Values are set explicitly, so reordering the members cannot renumber them.
        /// </summary>
        Rssi = 0x00,
        ChannelSounding = 0x01,
    }
}
