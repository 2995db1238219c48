namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Asks the desktop to delete the Windows-side Bluetooth pairing (bond) for a vault.
    /// </summary>
    public sealed class HwVaultRemoveWindowsPairingMessage
    {
        /// <summary>
        /// Both ids default to empty. The result echoes only WindowsDeviceId, so that id is the key
        /// for matching the reply to this request.
        /// </summary>
        public string WindowsDeviceId { get; init; } = string.Empty;
        public string VaultId { get; init; } = string.Empty;
    }

    /// <summary>
    /// Reports whether the requested Windows-side pairing was removed.
    /// </summary>
    public sealed class HwVaultRemoveWindowsPairingResultMessage
    {
        /// <summary>
        /// Removed false covers every case in which the pairing was not deleted.
        /// </summary>
        public bool Removed { get; init; }
        public string WindowsDeviceId { get; init; } = string.Empty;
    }

    /// <summary>
    /// Variant of <see cref="HwVaultRemoveWindowsPairingMessage"/> that targets the pairing by its
    /// Bluetooth address instead of the Windows device id.
    /// </summary>
    public sealed class HwVaultRemoveWindowsPairingByAddressMessage
    {
        /// <summary>
        /// The raw 64-bit Bluetooth address; VaultId defaults to empty when not set.
        /// </summary>
        public ulong BluetoothAddress { get; init; }
        public string VaultId { get; init; } = string.Empty;
    }

    /// <summary>
    /// Reports whether the requested Windows-side pairing was removed (address variant).
    /// </summary>
    public sealed class HwVaultRemoveWindowsPairingByAddressResultMessage
    {
        /// <summary>
        /// The address is echoed so the reply can be matched to its request.
        /// </summary>
        public ulong BluetoothAddress { get; init; }
        public bool Removed { get; init; }
    }
}
