namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing
{
    internal enum DonglePairStage
    {
        /// <summary>
        /// Pending is the zero value, so a default stage reads as not yet confirmed.
        /// </summary>
        Pending,   // the vault has not confirmed yet
        Paired,    // bonded, and provisioned with its dongle addin
        Failed,
        TimedOut,
        PoolFull,  // the 15 bond slots are taken
        AlreadyPaired,
    }
}
