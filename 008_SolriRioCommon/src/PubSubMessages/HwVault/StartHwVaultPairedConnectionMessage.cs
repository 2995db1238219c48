namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Request to run a paired-mode connection for a HW Vault. Carries an optional explicit
    /// <see cref="TimeoutMs"/> (default 30000 ms).
    /// </summary>
    public class StartHwVaultPairedConnectionMessage
    {
        public const int DefaultTimeoutMs = 30000;

        /// <summary>
        /// TimeoutMs is stored unchecked, so zero or negative values pass through as given.
        /// Omitting it gives 30000 ms, thirty seconds.
        /// </summary>
        public StartHwVaultPairedConnectionMessage(string windowsDeviceId, int timeoutMs = DefaultTimeoutMs)
        {
            WindowsDeviceId = windowsDeviceId;
            TimeoutMs = timeoutMs;
        }

        public string WindowsDeviceId { get; }

        public int TimeoutMs { get; }
    }
}
