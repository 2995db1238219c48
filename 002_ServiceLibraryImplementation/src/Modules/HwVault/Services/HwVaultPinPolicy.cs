using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Device;
using ServiceLibrary.Implementation.ServerCommunication.Models;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// Works out the minimum length for a new PIN and, before the first PIN, the profile the bind task
/// carries.
/// </summary>
internal sealed class HwVaultPinPolicy : IHwVaultPinPolicy
{
    // The floor used when the device reports none.
    public const byte DefaultPinMinLength = 4;

    private readonly IHwVaultTaskDeliveryService _taskDelivery;

    public HwVaultPinPolicy(IHwVaultTaskDeliveryService taskDelivery)
    {
        _taskDelivery = taskDelivery ?? throw new ArgumentNullException(nameof(taskDelivery));
    }

    public byte GetMinimumPinLength(IHwVaultDevice device) => GetSetPinRule(device).MinimumLength;

    public HwVaultSetPinRule GetSetPinRule(IHwVaultDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // A device reporting no floor gets the default of 4.
        var deviceMinimum = device.PinMinLength ?? DefaultPinMinLength;

        // Still in bootloader: this is the first PIN ever chosen for the device, and the bind task
        // is where the server states the floor for it.
        if (device.CurrentAuth.Auth == AuthState.Uninitialized)
        {
            var bind = _taskDelivery.GetPendingBindProfile(device);
            var mapped = bind is null ? null : HwVaultDeviceProfileMapper.ToDeviceProfile(bind);
            // The bind profile's floor replaces the device floor here rather than being compared
            // with it, so it can be lower.
            return new HwVaultSetPinRule(mapped?.PinMinLen ?? deviceMinimum, mapped);
        }

        // Otherwise the highest of the device floor, the fetched floor and, unless the server
        // anchor is held, the bind profile's floor; no profile is sent.
        var fetched = _taskDelivery.GetPendingPinMinLength(device) ?? 0;
        // While the server anchor is held the bind profile's floor is ignored.
        var anchored = HwVaultServerAnchor.IsHeld(device) ? 0 : _taskDelivery.GetPendingBindProfile(device)?.PinMinLen ?? 0;
        // For example, device 4, fetched 6 and bind 8 give 8; with the anchor held they give 6.
        var floor = Math.Max(deviceMinimum, Math.Max(fetched, anchored));

        // The cast cannot overflow, since every input is at most a byte.
        return new HwVaultSetPinRule((byte)floor, Profile: null);
    }
}
