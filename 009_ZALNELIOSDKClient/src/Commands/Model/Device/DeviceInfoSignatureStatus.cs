/*
 * Classifies a device info signature as malformed, unsigned, valid or invalid.
 */
namespace ZALNELIO.SDK.Client.Commands.Model.Device;

public enum DeviceInfoSignatureStatus
{
    Malformed,
    Unsigned,
    Valid,
    Invalid
}
