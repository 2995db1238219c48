/*
 * Holds compile-time PIN and PUK length bounds, plus PIN attempt counts per boot and in total.
 */
namespace ZALNELIO.SDK.Client.Auth;

public static class Hk5CredentialLimits
{
    public const int MinPinLength = 4;
    public const int MaxPinLength = 63;
    public const int MinPukLength = 8;
    public const int MaxPukLength = 32;
    public const int PinAttemptsPerBoot = 3;
    public const int PinAttemptsTotal = 8;
}
