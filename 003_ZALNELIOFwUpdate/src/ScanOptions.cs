namespace ZALNELIO.FwUpdate;

/// <summary>
/// How to find the device.
/// </summary>
public sealed class ScanOptions
{
    /// <summary>Explicit device address.</summary>
    public ulong? DeviceAddress { get; init; }
    /// <summary>
    /// ReconnectAsync does not use this value. Each reconnect attempt gets at most 10 s instead.
    /// </summary>
    public TimeSpan ScanTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Remove mismatched stale bonds for the target address before connecting.</summary>
    public bool UnpairStaleBond { get; init; } = false;

    /// <summary>
    /// Refuse to connect while the device's gate has not been released. Defaults to true.
    /// </summary>
    public bool RequireOpenGate { get; init; } = true;
}
