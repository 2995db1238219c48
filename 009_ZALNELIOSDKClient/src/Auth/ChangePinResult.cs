namespace ZALNELIO.SDK.Client.Auth;
/// <summary>Typed result of <see cref="HK5Device.ChangePinAsync"/>.</summary>
public abstract record ChangePinResult
{
    /// <summary>
    /// A protected constructor keeps derivation to the nested records, so callers can match on a
    /// closed set of outcomes.
    /// </summary>
    protected ChangePinResult() { }
 
    /// <summary>PIN changed.</summary>
    public sealed record Success : ChangePinResult;
 
    /// <summary>
    /// The current PIN was wrong. The remaining attempt counts are
    /// reported as bytes, or <c>null</c> when not known.
    /// </summary>
    public sealed record WrongCurrentPin(byte? RemainingBoot = null,
                                         byte? RemainingTotal = null) : ChangePinResult;
 
    /// <summary>The new PIN was rejected; the old PIN still works.</summary>
    public sealed record NewPinRejected : ChangePinResult;
 
    /// <summary>All boot attempts are used.</summary>
    public sealed record BootLocked(byte? RemainingTotal = null) : ChangePinResult;
 
    /// <summary>The device is fully locked.</summary>
    public sealed record FullLocked : ChangePinResult;
 
    /// <summary>
    /// Any other refusal. The status byte is reported as-is.
    /// </summary>
    public sealed record Failed(byte Status) : ChangePinResult;
}
