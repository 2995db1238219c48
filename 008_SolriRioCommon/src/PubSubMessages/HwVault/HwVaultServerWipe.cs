namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Asks the desktop to delete the vault's entry on the Valvavan server.
    /// </summary>
    public sealed class HwVaultServerWipeRequestedMessage
    {
        /// <summary>
        /// HwVaultId defaults to empty; it names the vault whose server entry is to be deleted.
        /// </summary>
        public string HwVaultId { get; init; } = string.Empty;
    }

    /// <summary>
    /// Reports how the server wipe ended.
    /// </summary>
    public sealed class HwVaultServerWipeFinishedMessage
    {
        public string HwVaultId { get; init; } = string.Empty;
        /// <summary>
        /// Outcome takes the enum's zero value if the sender does not set it.
        /// </summary>
        public HwVaultServerWipeOutcome Outcome { get; init; }
    }

    /// <summary>
    /// The user's answer to the server wipe confirmation dialog: confirm starts the wipe,
    /// anything else cancels it.
    /// </summary>
    public sealed class HwVaultServerWipeAnswerMessage
    {
        public string HwVaultId { get; init; } = string.Empty;
        /// <summary>
        /// False cancels the wipe; HwVaultId names the vault the dialog was shown for.
        /// </summary>
        public bool Start { get; init; }
    }
}
