using ZALNELIO.FwUpdate;

namespace ZALNELIO.Cli;

/// <summary>Picks among a catalog's builds: by variant, by version, and against the running version.</summary>
internal static class FirmwareSelector
{
    /// <summary>The builds of one variant, newest first; a version that does not parse goes last.</summary>
    public static IReadOnlyList<FirmwareCatalogEntry> ForVariant(IEnumerable<FirmwareCatalogEntry> entries, string variant) =>
        entries.Where(e => string.Equals(e.Variant, variant, StringComparison.Ordinal))
            .OrderByDescending(e => e.ParsedVersion.HasValue)
            .ThenByDescending(e => e.ParsedVersion)
            .ToList();

    /// <summary>The build of the variant published as <paramref name="version"/>, or <c>null</c>.</summary>
    public static FirmwareCatalogEntry? ByVersion(IEnumerable<FirmwareCatalogEntry> entries, string variant, string version) =>
        ForVariant(entries, variant).FirstOrDefault(e => e.Version == version
            || McubootVersion.TryParse(version, out var wanted) && e.ParsedVersion == wanted);

    /// <summary>Whether the build is newer than the running version; true when either version is unknown.</summary>
    public static bool IsNewerThanRunning(FirmwareCatalogEntry entry, string? runningVersion) =>
        entry.ParsedVersion is not { } offered
        || !McubootVersion.TryParse(runningVersion, out var running)
        || offered > running;
}
