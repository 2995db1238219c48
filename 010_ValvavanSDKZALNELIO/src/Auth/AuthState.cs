/*
 * Authentication states a device can be in, from uninitialized to fully locked.
 */
namespace Valvavan.SDK.ZALNELIO.Auth;

public enum AuthState
{
    Uninitialized   = 0,
    Unauthenticated = 1,
    Authenticated   = 2,
    BootLocked      = 3,
    FullLocked      = 4
}
