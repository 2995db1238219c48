namespace ZALNELIO.SDK.Client.Device;

/// <summary>How a vault is named across the service: by its Bluetooth address when known.</summary>
public static class HwVaultId
{
    /// <summary>
    /// The address as 12 upper-case hex digits; without an address, the Windows device id, else the name.
    /// </summary>
    public static string? From(string? name, ulong? address, string? windowsDeviceId = null) =>
        address is { } a and not 0 ? a.ToString("X12") : windowsDeviceId ?? name;
}
