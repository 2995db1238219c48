/*
 * Subscribes to the manager's RSSI event on construction and re-raises each reading as a distance
 * sample. Signal strength is converted to centimetres, and the device id, serial and detached flag
 * pass through unchanged. Disposing unsubscribes.
 */
namespace ServiceLibrary.Implementation.Modules.HwVault.Distance;

using ZALNELIO.SDK.Client.Management;
using ZALNELIO.SDK.Client.Rssi;
using ServiceLibrary.Implementation.Utils;

/// <summary>
/// Adapts ordinary Bluetooth RSSI reporting into the transport-neutral sample stream.
///
/// <para>It produces only <see cref="HwVaultDistanceMethod.Rssi"/>.</para>
/// </summary>
internal sealed class WindowsBluetoothDistanceSource : IHwVaultDistanceSource, IDisposable
{
    private readonly IHwVaultManager _hwVaultManager;

    public event EventHandler<HwVaultDistanceSample>? DistanceMeasured;

    public WindowsBluetoothDistanceSource(IHwVaultManager hwVaultManager)
    {
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        // Because this subscription happens in the constructor, readings can arrive before any
        // DistanceMeasured handler is attached. Those readings are dropped, since the invoke is
        // null-conditional.
        _hwVaultManager.RssiReceived += OnRssiReceived;
    }

    public void Dispose() => _hwVaultManager.RssiReceived -= OnRssiReceived;

    private void OnRssiReceived(object? sender, HwVaultRssiEventArgs e)
    {
        DistanceMeasured?.Invoke(this, new HwVaultDistanceSample(
            e.DeviceId, e.SerialNumber, RssiDistanceCalculator.ComputeDistanceCm(e.RssiDbm),
            HwVaultDistanceMethod.Rssi, e.IsDetached));
    }
}
