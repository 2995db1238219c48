namespace ZALNELIO.FwUpdate;

/// <summary>One published build in a firmware catalog.</summary>
public sealed record FirmwareCatalogEntry(string Id, string Version, string Variant)
{
    public McubootVersion? ParsedVersion => McubootVersion.TryParse(Version, out var v) ? v : null;

    public string Describe() => $"{Variant} {Version}";
}

/// <summary>The catalog answered, but not with what was asked for.</summary>
public sealed class FirmwareCatalogException(string message, Exception? innerException = null)
    : Exception(message, innerException);
