using System.Globalization;

namespace ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

/// <summary>
/// A peer's Bluetooth address as the dongle writes it: 12 hex digits. The address type (public or
/// random) is known only from a scan report.
/// </summary>
public readonly record struct DongleAddress(ulong Value, string AddressType)
{
    /// <summary>The address of 12 hex digits, or null for anything else.</summary>
    public static DongleAddress? TryParse(string? text) =>
        text is { Length: 12 } && ulong.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong value)
            ? new DongleAddress(value, string.Empty)
            : null;

    /// <summary>Same address, whatever each side knows of its type.</summary>
    public bool SameDevice(DongleAddress other) => Value == other.Value;

    public override string ToString() => Value.ToString("X12", CultureInfo.InvariantCulture);
}
