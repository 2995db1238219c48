/*
 * Fixed minimum and maximum lengths for PINs (4 to 12) and PUKs (8 to 32).
 */
namespace Valvavan.SDK.ZALNELIO.Auth;

public static class Hk5CredentialLimits
{
    public const int MinPinLength = 4;
    public const int MaxPinLength = 12;
    public const int MinPukLength = 8;
    public const int MaxPukLength = 32;
}
