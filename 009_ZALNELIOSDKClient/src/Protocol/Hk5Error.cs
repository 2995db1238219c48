/*
 * Defines auth error reasons, plus byte-valued PIN auth status and session timeout type codes.
 */
namespace ZALNELIO.SDK.Client.Protocol;

public enum Hk5AuthErrorReason
{
    UntrustedDevice,
    NotAuthenticated,
    IdentityNotValidated,
    PinChangeRequired
}

/// <summary>
/// Explicit byte values keep each member's numeric code fixed even if members are reordered.
/// </summary>
public enum Hk5PinAuthStatus : byte
{
    NotSet = 0x00,
    Required = 0x01,
    SessionActive = 0x02,
    BootLocked = 0x03,
    FullLocked = 0x04
}

public enum Hk5SessionTimeoutType : byte
{
    NoActivity = 0x00,
    FixedWindow = 0x01
}
