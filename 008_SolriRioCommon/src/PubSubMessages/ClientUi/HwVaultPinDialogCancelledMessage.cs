namespace SolriRio.Common.PubSubMessages.ClientUi
{
    /// <summary>
    /// Sent when the user cancels the active HW Vault PIN dialog.
    /// </summary>
    public sealed class HwVaultPinDialogCancelledMessage
    {
        public HwVaultPinDialogCancelledMessage(string hwVaultId)
        {
            // Null becomes an empty string, so handlers never see a null HwVaultId.
            HwVaultId = hwVaultId ?? string.Empty;
        }

        public string HwVaultId { get; }
    }
}
