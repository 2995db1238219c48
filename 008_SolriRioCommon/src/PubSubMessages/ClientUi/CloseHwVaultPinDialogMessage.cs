namespace SolriRio.Common.PubSubMessages.ClientUi
{
    /// <summary>
    /// Requests closing the active HW Vault PIN dialog without any user result.
    /// </summary>
    public sealed class CloseHwVaultPinDialogMessage
    {
        public CloseHwVaultPinDialogMessage(string hwVaultId)
        {
            // Null is turned into an empty string, so HwVaultId is never null.
            HwVaultId = hwVaultId ?? string.Empty;
        }

        public string HwVaultId { get; }
    }
}
