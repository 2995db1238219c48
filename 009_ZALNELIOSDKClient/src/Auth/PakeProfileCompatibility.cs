/*
 * Classifies PAKE profile compatibility as supported, not provisioned, device older or device
 * newer.
 */
namespace ZALNELIO.SDK.Client.Auth;

public enum PakeProfileCompatibility
{
    Supported,
    NotProvisioned,
    DeviceOlder,
    DeviceNewer,
}
