using ZALNELIO.FwUpdate;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// Compares firmware versions as the firmware library reads them (major.minor.revision[+build]).
/// </summary>
internal static class FirmwareVersionComparer
{
    /// <summary>
    /// True when <paramref name="candidate"/> is strictly newer than <paramref name="running"/>;
    /// <paramref name="comparable"/> is false (and the answer false) when either cannot be read.
    /// </summary>
    public static bool IsNewer(string? running, string? candidate, out bool comparable)
    {
        comparable = McubootVersion.TryParse(running, out var current) & McubootVersion.TryParse(candidate, out var offered);
        return comparable && offered > current;
    }
}
