using ZALNELIO.SDK.Client.Device;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// How a connected vault is named when matching it against a firmware offer's <c>variant</c>.
/// </summary>
/// <remarks>
/// An offer's variant is compared trimmed and case-insensitively with the vault's. A session that
/// reports none is taken to be <c>SECKEY</c>.
/// </remarks>
internal static class HwVaultFirmwareVariant
{
    /// <summary>
    /// Returned untrimmed; only the offer's side is trimmed in Matches.
    /// </summary>
    public static string Of(IHwVaultDevice device) =>
        string.IsNullOrWhiteSpace(device.Variant) ? "SECKEY" : device.Variant;

    public static bool Matches(string? firmwareVariant, string deviceVariant) =>
        !string.IsNullOrWhiteSpace(firmwareVariant)
        && string.Equals(firmwareVariant.Trim(), deviceVariant, StringComparison.OrdinalIgnoreCase);
}
