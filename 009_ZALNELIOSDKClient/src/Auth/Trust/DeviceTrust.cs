/*
 * Classifies device trust as unknown, validated or untrusted.
 */
namespace ZALNELIO.SDK.Client.Auth.Trust;

public enum DeviceTrust
{
    Unknown,
    Validated,
    Untrusted,
}
