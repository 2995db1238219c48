namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing
{
    internal enum DongleDiscoveryStart
    {
        Started,       // discovery is running
        NoDongle,      // no connected dongle to pair through
        AlreadyPaired, // a vault is already provisioned; nothing to discover
        PoolFull,      // the dongle's 15 bond slots hold bonds no Bluetooth list shows
        /// <summary>
        /// This is the catch-all outcome; unlike the others, it names no cause.
        /// </summary>
        Failed,
    }
}
