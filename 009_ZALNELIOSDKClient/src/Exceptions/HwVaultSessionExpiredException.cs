namespace ZALNELIO.SDK.Client.Exceptions;

/// <summary>The device ended the authenticated session (its session timeout ran out).</summary>
public sealed class HwVaultSessionExpiredException()
    : HwVaultException("The device's authenticated session has expired; the PIN must be entered again.");
