namespace ZALNELIO.SDK.Client.Management;

/// <summary>
/// What releasing a vault did. Distinguished because they are visibly different — one wants a message, one does not —
/// and because only the server link should be dissolved from the release paths (spec decision 68).
/// </summary>
public enum ReleaseOutcome
{
    /// <summary>It was not connected.</summary>
    NotConnected,

    /// <summary>The device's <c>Hk5DeviceKind</c> drew the line and the link was kept.</summary>
    Detached,

    /// <summary>It was disconnected and has fallen back to discovery.</summary>
    Disconnected
}
