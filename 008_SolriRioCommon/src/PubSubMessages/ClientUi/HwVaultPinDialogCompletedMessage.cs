namespace SolriRio.Common.PubSubMessages.ClientUi
{
    /// <summary>
    /// Sent when the user confirms valid input in the active HW Vault PIN dialog.
    /// </summary>
    public sealed class HwVaultPinDialogCompletedMessage
    {
        public HwVaultPinDialogCompletedMessage(string hwVaultId, string pin, string? oldPin = null)
        {
            HwVaultId = hwVaultId ?? string.Empty;
            // Pin is never null because null becomes empty, but OldPin stays null when not
            // supplied.
            Pin = pin ?? string.Empty;
            OldPin = oldPin;
        }

        public string HwVaultId { get; }

        public string Pin { get; }

        public string? OldPin { get; }
    }
}
