/*
 * Byte-backed PIN states, from no PIN set through an active session to two lock levels.
 */
namespace Valvavan.SDK.ZALNELIO.Auth;

public enum Hk5PinAuthStatus : byte
{
    NotSet         = 0,
    Required       = 1,
    SessionActive  = 2,
    BootLocked     = 3,
    FullLocked     = 4
}
