using System.Globalization;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

namespace ZALNELIO.SDK.Client.Connection.Dongle.Events;

/// <summary>
/// One dongle response line, typed by its keyword.
/// <para><c>+ADV</c> and <c>+DIST</c> are async streams, <c>+FAIL</c> is the sink for every rejected command, and the rest
/// are session plumbing.</para>
/// <para>Forward compatibility lives in <c>Other</c>: a line whose keyword this build does not know, or whose fields do
/// not fit, parses as a <see cref="DongleOtherEvent"/>.</para>
/// </summary>
public abstract record DongleEvent(string Line)
{
    /// <summary>
    /// Decides a line's type from its keyword and the shape of its fields.
    /// </summary>
    public static DongleEvent Parse(string line)
    {
        var space = line.IndexOf(' ');
        var keyword = space < 0 ? line : line[..space];
        // Empty entries are dropped, so runs of spaces never shift field positions. The keyword,
        // though, ends at the first space, so a leading space yields an empty keyword and an Other
        // event.
        var fields = space < 0 ? [] : line[(space + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);

        switch (keyword)
        {
            case "+ADV" when DongleScanner.Parse(line) is { } report:
                return new DongleAdvertisementEvent(line, report);
            case "+PAIR" when fields.Length >= 2 && DongleAddress.TryParse(fields[1]) is { } pairAddress:
                // Everything after the address is rejoined with single spaces, so the original
                // spacing of the message is not kept.
                return new DonglePairEvent(line, fields[0], pairAddress, fields.Length > 2 ? string.Join(' ', fields[2..]) : null);
            case "+FAIL" when fields.Length >= 1:
                // A second field that is not an integer still yields a Fail event, just with a
                // null code.
                return new DongleFailEvent(line, fields[0], fields.Length > 1 && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var errno) ? errno : null);
            case "+DISC":
                return new DongleDisconnectEvent(line, fields.Length == 0 ? null : fields[0]);
            case "+CONN":
                // There is no guard here, so an unparsable address still gives a Connected event,
                // carrying a null address.
                return new DongleConnectedEvent(line, fields.Length == 0 ? null : DongleAddress.TryParse(fields[0]));
            case "+DATA" when fields.Length == 1:
                return new DongleDataEvent(line, fields[0]);
            case "+DEVSTATUS" when fields.Length == 1:
                return new DongleDeviceStatusEvent(line, fields[0]);
            case "+DIST" when TryParseDistance(line, fields) is { } sample:
                return sample;
            case "+RANGE" when fields.Length == 1 && fields[0] is "on" or "off":
                return new DongleRangeEvent(line, fields[0] == "on");
            // Any case whose guard fails lands here too, so a known keyword with ill-fitting
            // fields becomes Other rather than throwing.
            default:
                return new DongleOtherEvent(line);
        }
    }

    /// <summary>
    /// Parses a <c>+DIST</c> line — four distances in metres followed by two RSSI values. A <c>nan</c> distance or a
    /// <c>-</c> RSSI parses as <c>null</c>. A field that is none of those is a malformed line, and the whole line is rejected.
    /// </summary>
    private static DongleDistanceEvent? TryParseDistance(string line, string[] fields)
    {
        // Fields beyond the sixth are ignored. The order of checks fixes the meaning: four
        // distances, then local and remote RSSI.
        if (fields.Length < 6
            || !TryMetres(fields[0], out var distance)
            || !TryMetres(fields[1], out var phaseSlope)
            || !TryMetres(fields[2], out var ifft)
            || !TryMetres(fields[3], out var rtt)
            || !TryDbm(fields[4], out var rssiLocal)
            || !TryDbm(fields[5], out var rssiRemote))
        {
            return null;
        }

        return new DongleDistanceEvent(line, distance, phaseSlope, ifft, rtt, rssiLocal, rssiRemote);
    }

    private static bool TryMetres(string field, out double? metres)
    {
        metres = null;

        // The match is exact and case-sensitive. "NaN" or "Infinity" parse as doubles but fail the
        // finiteness check below, which rejects the whole line.
        if (field == "nan")
        {
            return true;
        }

        if (!double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
        {
            return false;
        }

        metres = value;
        return true;
    }

    private static bool TryDbm(string field, out int? dbm)
    {
        dbm = null;

        if (field == "-")
        {
            return true;
        }

        if (!int.TryParse(field, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        dbm = value;
        return true;
    }
}
