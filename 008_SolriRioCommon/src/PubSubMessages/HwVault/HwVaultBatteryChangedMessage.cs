namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Event name: <c>HwVault.BatteryChanged</c>. The engine read a new battery reading from a connected HW Vault.
    /// </summary>
    public sealed class HwVaultBatteryChangedMessage
    {
        /// <summary>
        /// Both members are required, so every object initializer must set them; Battery carries
        /// the reading itself.
        /// </summary>
        public required string DeviceId { get; init; }

        public required HwVaultBatteryDto Battery { get; init; }
    }

    /// <summary>
    /// Charging, ChargeComplete and ChargeError are independent flags; nothing here stops more than
    /// one of them being true at once.
    /// </summary>
    public sealed class HwVaultBatteryDto
    {
        /// <summary>
        /// Battery percentage, or null when the device has not reported one yet.
        /// </summary>
        public int? Percent { get; init; }

        public bool Charging { get; init; }

        public bool ChargeComplete { get; init; }

        public bool ChargeError { get; init; }
    }
}
