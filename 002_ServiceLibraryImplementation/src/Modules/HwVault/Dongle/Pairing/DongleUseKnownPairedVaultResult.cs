namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing
{
    internal enum DongleUseKnownPairedVaultResult
    {
        /// <summary>
        /// This is the zero value, so a default result reads as Rearmed, not Failed.
        /// </summary>
        Rearmed,         // the addin reconnects on its own
        AddDevice,       // reconnect is off; the client opens the connection
        Failed,          // neither worked
    }
}
