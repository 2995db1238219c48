namespace SolriRio.Common.HwVault;

// Synthetic hwVaultId prefix for a hardware vault reached via a ranging dongle.
public static class RangingDongleVaultId
{
    public const string Prefix = "dongle#";

    // True when windowsDeviceId names a hardware vault reached via a ranging dongle.
    public static bool IsDongleVault(string? windowsDeviceId)
    {
        if (windowsDeviceId is null)
            return false;

        // Ordinal ignore-case match, so "DONGLE#1" counts as a dongle vault; an empty string
        // returns false.
        return windowsDeviceId.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
    }
}
