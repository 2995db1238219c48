using ZALNELIO.SDK.Client.Exceptions;

namespace ZALNELIO.SDK.Client.Management;

/// <summary>
/// Raised when a device's <c>GetDeviceInfo (0x02)</c> response was malformed or
/// unrecognised, so its layout could not be parsed.
/// </summary>
public sealed class HwVaultUnsupportedEventArgs : EventArgs
{
    /// <summary>
    /// Windows instance ID of the device that reported the unsupported layout.
    /// </summary>
    public required string WindowsDeviceId { get; init; }

    /// <summary>
    /// HID product/device name, if the device reported one (may be null).
    /// </summary>
    public string? DeviceName { get; init; }

    /// <summary>
    /// The typed diagnostic describing the unparseable response (carries the
    /// received DATA length).
    /// </summary>
    public required HwVaultUnsupportedDeviceInfoException Error { get; init; }
}
