namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// A tap-to-pair connection attempt began for the device with <see cref="WindowsDeviceId"/>.
    /// </summary>
    public sealed class HwVaultTapConnectionStartedMessage
    {
        /// <summary>
        /// Required, so every initializer must set it; no format check is made.
        /// </summary>
        public required string WindowsDeviceId { get; init; }
    }
}
