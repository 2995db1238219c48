/*
 * Immutable message pairing a vault's Windows device ID with the firmware version and firmware ID
 * offered for it, each stored exactly as passed, with no validation.
 */
namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// Carries a connected vault whose firmware update availability changed.
/// </summary>
internal sealed class HwVaultFirmwareAvailabilityChangedMessage
{
    public HwVaultFirmwareAvailabilityChangedMessage(
        string windowsDeviceId,
        string? availableFirmwareVersion,
        string? availableFirmwareId)
    {
        WindowsDeviceId = windowsDeviceId;
        AvailableFirmwareVersion = availableFirmwareVersion;
        AvailableFirmwareId = availableFirmwareId;
    }

    public string WindowsDeviceId { get; }
    /// <summary>
    /// Either firmware value may be null, and the two are set independently, so one can be null
    /// while the other is not.
    /// </summary>
    public string? AvailableFirmwareVersion { get; }
    public string? AvailableFirmwareId { get; }
}
