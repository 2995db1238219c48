namespace SolriRio.Common.PubSubMessages.RangingDongle
{
    // Outcome of re-using the vault already paired with a ranging dongle.
    public enum RangingDongleUseKnownPairedVaultResult
    {
        /// <summary>
        /// Rearmed is 0, so a default-initialized result reads as rearmed.
        /// </summary>
        Rearmed,        // Dongle armed to the bound vault
        AddDevice,      // No vault paired on this dongle, caller should drive pairing session
        Failed          // Hardware failure or precondition violation
    }
}
