namespace ZALNELIO.SDK.Client.Device;

using System;

/// <summary>
/// Device session timeout information with type.
/// </summary>
public readonly record struct HwVaultSessionTimeout(
    TimeSpan Duration,
    Protocol.Hk5SessionTimeoutType Type);
