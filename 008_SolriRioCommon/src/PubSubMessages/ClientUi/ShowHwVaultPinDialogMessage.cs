namespace SolriRio.Common.PubSubMessages.ClientUi
{
    /// <summary>
    /// Requests showing the HW Vault PIN input dialog in a client UI host.
    /// </summary>
    public sealed class ShowHwVaultPinDialogMessage
    {
        public ShowHwVaultPinDialogMessage(
            string hwVaultId,
            HwVaultPinDialogMode mode,
            int minimumPinLength = 4)
        {
            HwVaultId = hwVaultId ?? string.Empty;
            Mode = mode;
            // Values below 1 fall back to 4, so 0 or -3 becomes 4 while 1 stays 1.
            MinimumPinLength = minimumPinLength < 1
                ? 4
                : minimumPinLength;
        }

        public string HwVaultId { get; }

        public HwVaultPinDialogMode Mode { get; }

        public int MinimumPinLength { get; }
    }
}
