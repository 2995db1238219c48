namespace ZALNELIO.SDK.Client.Device;

/// <summary>Typed result of <see cref="IHwVaultDevice.AuthenticateAsync"/>.</summary>
public abstract record AuthenticatePinResult
{
    protected AuthenticatePinResult() { }

    public sealed record Success : AuthenticatePinResult;

    /// <summary>The PIN was wrong; attempts left this boot and in total, or <c>null</c> when not known.</summary>
    public sealed record WrongPin(byte? RemainingBoot = null, byte? RemainingTotal = null) : AuthenticatePinResult;

    /// <summary>All boot attempts are used.</summary>
    public sealed record BootLocked(byte? RemainingTotal = null) : AuthenticatePinResult;

    public sealed record FullLocked : AuthenticatePinResult;

    /// <summary>The device is in no state to check a PIN (no PIN set, or any other refusal).</summary>
    public sealed record InvalidState(byte Status) : AuthenticatePinResult;

    /// <summary>The PIN was right, but it must be changed before the session opens.</summary>
    public sealed record ChangeRequired : AuthenticatePinResult;
}
