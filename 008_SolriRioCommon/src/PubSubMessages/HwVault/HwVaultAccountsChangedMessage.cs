namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Event name: <c>HwVault.AccountsChanged</c>. A new account list was applied for the device,
    /// so subscribers should rebuild their account views.
    /// </summary>
    public sealed class HwVaultAccountsChangedMessage
    {
        /// <summary>
        /// The id is stored as given with no null or empty check, so subscribers matching on
        /// DeviceId must handle both.
        /// </summary>
        public HwVaultAccountsChangedMessage(string deviceId)
        {
            DeviceId = deviceId;
        }

        /// <summary>
        /// Stable device id (Windows Bluetooth device-id) of the device whose accounts changed.
        /// </summary>
        public string DeviceId { get; }
    }
}
