namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// A button gesture observed on a HW Vault, carrying the device identity
    /// that device-scoped actions are matched against.
    /// </summary>
    public sealed class HwVaultButtonGestureMessage
    {
        public required string DeviceId { get; init; }

        /// <summary>
        /// The vault's serial number, used to match rules built for this vault even when
        /// <see cref="DeviceId"/> changes.
        /// </summary>
        public required string SerialNumber { get; init; }

        /// <summary>
        /// All three members are required. DeviceId can differ between gestures of the same vault,
        /// while SerialNumber stays the match key for rules.
        /// </summary>
        public required HwVaultButtonGesture Gesture { get; init; }
    }
}
