using System.Security.Cryptography;
using System.Text;

namespace ZALNELIO.FwUpdate;

/// <summary>The device's USB vendor and product ids, and the firmware variant each product id means.</summary>
public static class Hk5UsbIds
{
    public const int VendorId = 0x1915;
    public const int SecKeyProductId = 0x520C;
    public const int DongleProductId = 0x520D;

    public static IReadOnlyList<int> AllProductIds { get; } = [SecKeyProductId, DongleProductId];

    /// <summary>SECKEY or DONGLE, or <c>null</c> for a product id this library does not know.</summary>
    public static string? VariantOf(int productId) => productId switch
    {
        SecKeyProductId => FirmwareVariants.SecKey,
        DongleProductId => FirmwareVariants.Dongle,
        _ => null,
    };
}

/// <summary>The two firmware variants; a device runs one or the other.</summary>
public static class FirmwareVariants
{
    public const string SecKey = "SECKEY";
    public const string Dongle = "DONGLE";

    /// <summary>The other variant, or <c>null</c> for a name that is neither.</summary>
    public static string? Opposite(string variant) => variant.ToUpperInvariant() switch
    {
        SecKey => Dongle,
        Dongle => SecKey,
        _ => null,
    };
}

/// <summary>One CDC-ACM function of a composite device: its interface number, port and instance id.</summary>
public sealed record UsbCdcInterface(int InterfaceIndex, string PortName, string DeviceInstanceId);

/// <summary>
/// One attached composite device with its CDC-ACM interfaces, lowest interface first: the SMP (DFU)
/// port, the command port, and on a beta image the live log port.
/// </summary>
public sealed class UsbDeviceInfo(
    string locationPath, string parentInstanceId, int vendorId, int productId, IReadOnlyList<UsbCdcInterface> interfaces)
{
    /// <summary>Where the device sits on the bus; the same after a reset and after a role change.</summary>
    public string LocationPath { get; } = locationPath;
    public string ParentInstanceId { get; } = parentInstanceId;
    public int VendorId { get; } = vendorId;
    public int ProductId { get; } = productId;
    public IReadOnlyList<UsbCdcInterface> Interfaces { get; } = interfaces;

    /// <summary>A short name for the device's place on the bus, so it survives a reset and a product-id change.</summary>
    public string Handle { get; } = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(locationPath.ToUpperInvariant())))[..8];

    public string ProductIdentity => $"VID_{VendorId:X4}&PID_{ProductId:X4}";

    /// <summary>The variant the product id says, or <c>null</c>.</summary>
    public string? Variant => Hk5UsbIds.VariantOf(ProductId);

    public string? SmpPortName => PortAt(0);
    public string? CommandPortName => PortAt(1);
    public string? LogPortName => PortAt(2);

    private string? PortAt(int position) => position < Interfaces.Count ? Interfaces[position].PortName : null;
}
