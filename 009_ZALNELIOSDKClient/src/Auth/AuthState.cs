/*
 * Names six authentication states, including two lock levels and a required PIN change.
 */
namespace ZALNELIO.SDK.Client.Auth;

public enum AuthState
{
    Uninitialized,
    Unauthenticated,
    Authenticated,
    BootLocked,
    FullLocked,
    PinChangeRequired
}
