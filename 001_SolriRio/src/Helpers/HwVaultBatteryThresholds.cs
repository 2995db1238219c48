using SolriRio.Common.PubSubMessages.HwVault;

namespace SolriRio.Helpers;

public static class HwVaultBatteryThresholds
{
    /// <summary>At or below this percentage a battery that is not charging counts as low.</summary>
    public const int LowPercent = 20;

    /// <summary>An unknown battery or percentage is not low.</summary>
    public static bool IsLow(HwVaultBatteryDto? battery) =>
        battery?.Percent is int percent && percent <= LowPercent && !battery.Charging;
}
