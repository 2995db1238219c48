namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Names the device in tray toast notifications.
    /// </summary>
    public static class HwVaultToastTitle
    {
        /// <summary>
        /// Used when the device name is null, empty or whitespace. Otherwise only the outer
        /// whitespace is removed, so "  My Key " gives "My Key".
        /// </summary>
        public const string Fallback = "Valvavan Key";

        /// <summary>
        /// The DeviceName with surrounding whitespace removed, or <see cref="Fallback"/> when that
        /// leaves nothing.
        /// </summary>
        public static string From(string? deviceName) =>
            string.IsNullOrWhiteSpace(deviceName) ? Fallback : deviceName.Trim();
    }
}
