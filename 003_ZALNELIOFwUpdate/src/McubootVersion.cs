using System.Globalization;

namespace ZALNELIO.FwUpdate;

/// <summary>An MCUboot image version, <c>major.minor.revision+build</c>, ordered field by field.</summary>
public readonly record struct McubootVersion(byte Major, byte Minor, ushort Revision, int Build)
    : IComparable<McubootVersion>
{
    /// <summary>The version in an image's header, or <c>null</c> when it is no MCUboot image.</summary>
    public static McubootVersion? FromImage(ReadOnlySpan<byte> image) => McubootImage.TryReadVersion(image);

    /// <summary>Parses <c>a.b.c</c>, <c>a.b.c.d</c> or <c>a.b.c+d</c>.</summary>
    public static bool TryParse(string? text, out McubootVersion version)
    {
        version = default;
        var parts = text?.Trim().Split('.', '+');
        if (parts is null || parts.Length is < 3 or > 4) return false;
        int build = 0;
        if (!byte.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !byte.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !ushort.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var revision)
            || parts.Length == 4 && !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out build))
            return false;
        version = new McubootVersion(major, minor, revision, build);
        return true;
    }

    public int CompareTo(McubootVersion other) =>
        (Major, Minor, Revision, Build).CompareTo((other.Major, other.Minor, other.Revision, other.Build));

    public static bool operator <(McubootVersion a, McubootVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(McubootVersion a, McubootVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(McubootVersion a, McubootVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(McubootVersion a, McubootVersion b) => a.CompareTo(b) >= 0;

    public override string ToString() => Build == 0
        ? $"{Major}.{Minor}.{Revision}" : $"{Major}.{Minor}.{Revision}+{Build}";
}
