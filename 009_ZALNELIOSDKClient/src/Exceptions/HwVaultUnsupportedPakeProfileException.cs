using ZALNELIO.SDK.Client.Auth;

namespace ZALNELIO.SDK.Client.Exceptions;

/// <summary>The device's PAKE profile is not the one this client speaks, so no PIN can be checked.</summary>
public sealed class HwVaultUnsupportedPakeProfileException(PakeProfileCompatibility compatibility)
    : HwVaultException($"The device's PAKE profile is not supported by this client ({compatibility}).")
{
    public PakeProfileCompatibility Compatibility { get; } = compatibility;
}
