namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Asks the user to tap the HW Vault's button so a pending binding confirmation can proceed.
    /// </summary>
    public sealed class HwVaultBindingButtonPromptMessage
    {
        /// <summary>
        /// HwVaultId defaults to empty when the sender does not set it, as in every binding message
        /// here.
        /// </summary>
        public string HwVaultId { get; init; } = string.Empty;
    }

    /// <summary>
    /// The user's answer to a binding retry offer — whether to try the binding again.
    /// </summary>
    public sealed class HwVaultBindingRetryAnswerMessage
    {
        public string HwVaultId { get; init; } = string.Empty;

        /// <summary>
        /// False means the user declined another binding attempt.
        /// </summary>
        public bool Retry { get; init; }
    }

    /// <summary>
    /// Result of ending a binding attempt by fully resetting the HW Vault.
    /// </summary>
    public sealed class HwVaultBindingResetOutcomeMessage
    {
        public string HwVaultId { get; init; } = string.Empty;

        /// <summary>
        /// Outcome takes the enum's zero value when the sender does not set it.
        /// </summary>
        public HwVaultBindingResetOutcome Outcome { get; init; }
    }

    /// <summary>
    /// The HW Vault must be fully reset before binding can continue; the UI asks the user
    /// whether to cancel or reset and rebind.
    /// </summary>
    public sealed class HwVaultBindingResetRequiredMessage
    {
        /// <summary>
        /// HwVaultId defaults to empty; a null CurrentServerLabel means the current server is not
        /// known.
        /// </summary>
        public string HwVaultId { get; init; } = string.Empty;

        /// <summary>The server the device is currently bound to, when known.</summary>
        public string? CurrentServerLabel { get; init; }
    }

    /// <summary>
    /// Final result of a binding attempt.
    /// </summary>
    public sealed class HwVaultBindingResultMessage
    {
        public string HwVaultId { get; init; } = string.Empty;

        /// <summary>
        /// Outcome takes the enum's zero value when not set, so senders must always assign it.
        /// </summary>
        public HwVaultBindingOutcome Outcome { get; init; }
    }

    /// <summary>
    /// Offers the user a retry after a binding attempt ended with the given outcome.
    /// </summary>
    public sealed class HwVaultBindingRetryOfferMessage
    {
        public string HwVaultId { get; init; } = string.Empty;

        /// <summary>
        /// The outcome that ended the attempt the user is now offered to retry.
        /// </summary>
        public HwVaultBindingOutcome Outcome { get; init; }
    }
}
