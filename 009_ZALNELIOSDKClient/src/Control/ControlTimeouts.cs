namespace ZALNELIO.SDK.Client.Control;

/// <summary>How long one control message may wait for its reply.</summary>
public sealed record ControlTimeouts(TimeSpan Reply)
{
    public static ControlTimeouts Default { get; } = new(TimeSpan.FromSeconds(5));

    /// <summary>For commands that wait on the user at the device (a button press).</summary>
    public static ControlTimeouts UserPresence { get; } = new(TimeSpan.FromSeconds(60));
}
