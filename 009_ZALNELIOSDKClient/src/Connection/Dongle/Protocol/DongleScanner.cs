using System.Globalization;
using ZALNELIO.SDK.Client.Connection.Dongle.Session;

namespace ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

/// <summary>Reads a scan report: <c>+ADV addr=… type=… rssi=… name=…</c> (the name runs to the end of the line).</summary>
public static class DongleScanner
{
    public static DonglePeer? Parse(string line)
    {
        int nameAt = line.IndexOf(" name=", StringComparison.Ordinal);
        string fields = nameAt < 0 ? line : line[..nameAt];
        if (DongleAddress.TryParse(DongleLink.Field(fields, "addr")) is not { } address
            || DongleLink.Field(fields, "type") is not { } type
            || !int.TryParse(DongleLink.Field(fields, "rssi"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int rssi))
            return null;
        return new DonglePeer(address.Value, type, nameAt < 0 ? string.Empty : line[(nameAt + 6)..], rssi);
    }
}
