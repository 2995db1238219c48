/*
 * Reasons a control command can be refused: an untrusted device, no authentication, or an
 * unvalidated identity.
 */
namespace Valvavan.SDK.ZALNELIO.Exceptions;

public enum ControlAuthErrorReason
{
    UntrustedDevice = 0,
    NotAuthenticated = 1,
    IdentityNotValidated = 2
}
