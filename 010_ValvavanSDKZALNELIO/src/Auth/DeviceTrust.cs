/*
 * Records whether a device's identity has been checked, and the result.
 */
namespace Valvavan.SDK.ZALNELIO.Auth;

public enum DeviceTrust
{
    Unknown   = 0,
    Validated = 1,
    Untrusted = 2
}
