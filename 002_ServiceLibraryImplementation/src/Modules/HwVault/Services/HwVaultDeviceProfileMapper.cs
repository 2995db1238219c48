/*
 * Builds the SDK's SetDeviceProfileRequest from a server payload, copying only the PIN minimum
 * length and the two session-timeout fields. Any other request properties keep their defaults.
 */
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ServiceLibrary.Implementation.ServerCommunication.Models;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// Maps the wire-level <see cref="HardwareVaultProfilePayload"/> to the SDK's
/// strongly-typed <see cref="SetDeviceProfileRequest"/>.
/// </summary>
internal static class HwVaultDeviceProfileMapper
{
    /// <summary>
    /// A null payload throws. Values are copied unchanged, with no range checks.
    /// </summary>
    public static SetDeviceProfileRequest ToDeviceProfile(HardwareVaultProfilePayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        return new SetDeviceProfileRequest
        {
            PinMinLen = payload.PinMinLen,
            SessionTimeoutSec = payload.SessionTimeoutSec,
            SessionTimeoutType = payload.SessionTimeoutType,
        };
    }
}
