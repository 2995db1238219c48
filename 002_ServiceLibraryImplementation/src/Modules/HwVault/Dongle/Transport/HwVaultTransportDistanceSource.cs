/*
 * Merges the distance events of a Windows source and a dongle source into one DistanceMeasured
 * event. A sample is forwarded only when its source matches the transport the shared selection
 * reports as it arrives. Both inner sources stay subscribed from construction until Dispose, so
 * filtering, not unsubscribing, keeps the inactive source's samples out.
 */
using ServiceLibrary.Implementation.Modules.HwVault.Distance;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Transport;

/// <summary>Merges measurements from the two mutually exclusive HwVault sources.</summary>
internal sealed class HwVaultTransportDistanceSource : IHwVaultDistanceSource, IDisposable
{
    private readonly IHwVaultTransportSelection _selection;
    private readonly IHwVaultDistanceSource _windows;
    private readonly IHwVaultDistanceSource _dongle;

    public HwVaultTransportDistanceSource(
        IHwVaultTransportSelection selection,
        IHwVaultDistanceSource windows,
        IHwVaultDistanceSource dongle)
    {
        _selection = selection ?? throw new ArgumentNullException(nameof(selection));
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
        _dongle = dongle ?? throw new ArgumentNullException(nameof(dongle));
        _windows.DistanceMeasured += OnWindowsDistanceMeasured;
        _dongle.DistanceMeasured += OnDongleDistanceMeasured;
    }

    public event EventHandler<HwVaultDistanceSample>? DistanceMeasured;

    public void Dispose()
    {
        _windows.DistanceMeasured -= OnWindowsDistanceMeasured;
        _dongle.DistanceMeasured -= OnDongleDistanceMeasured;
    }

    private void OnWindowsDistanceMeasured(object? sender, HwVaultDistanceSample e)
    {
        // The selection is read for each sample, so a sample arriving during a switch is judged
        // against the transport current at that instant; it is re-raised with this object as
        // sender.
        if (_selection.Current == HwVaultTransport.WindowsBluetooth)
            DistanceMeasured?.Invoke(this, e);
    }

    private void OnDongleDistanceMeasured(object? sender, HwVaultDistanceSample e)
    {
        if (_selection.Current == HwVaultTransport.Dongle)
            DistanceMeasured?.Invoke(this, e);
    }
}
