namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Event name: <c>HwVault.ManualConnectionCompleted</c>. The result of a user-initiated manual PC
    /// connection.
    /// </summary>
    public sealed class HwVaultManualConnectionCompletedMessage
    {
        /// <summary>
        /// Outcome takes the enum's zero value if the sender does not set it; WindowsDeviceId may
        /// be null.
        /// </summary>
        public HwVaultManualConnectionOutcome Outcome { get; init; }

        // Lets the UI match the result to the vault it requested, even if several
        // manual connections are in flight at once.
        public string? WindowsDeviceId { get; init; }
    }
}
