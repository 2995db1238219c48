namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Reports a vault's connection transition.
    /// </summary>
    public sealed class HwVaultDeviceConnectionStateChangedMessage
    {
        /// <summary>
        /// The dto is stored as given without a null check; it holds the state after the
        /// transition, so read IsConnected to tell which way it went.
        /// </summary>
        public HwVaultDeviceConnectionStateChangedMessage(HwVaultDeviceDto device)
        {
            Device = device;
        }

        /// <summary>
        /// The device whose connection state changed — connected or disconnected.
        /// </summary>
        public HwVaultDeviceDto Device { get; }
    }
}
