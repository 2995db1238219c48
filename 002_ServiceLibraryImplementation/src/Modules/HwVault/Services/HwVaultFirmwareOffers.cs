using System.Collections.Concurrent;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// The newest firmware offered for each device, keyed by its Windows device id.
/// </summary>
internal sealed class HwVaultFirmwareOffers : IHwVaultFirmwareOffers
{
    /// <summary>
    /// Ids are matched ignoring case, so "ABC" and "abc" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, HwVaultFirmwareOffer> _offers
        = new(StringComparer.OrdinalIgnoreCase);

    public void Record(string windowsDeviceId, HwVaultFirmwareOffer offer)
    {
        ArgumentNullException.ThrowIfNull(windowsDeviceId);
        ArgumentNullException.ThrowIfNull(offer);

        // A new offer replaces the previous one, so only the latest offer per device is kept.
        _offers[windowsDeviceId] = offer;
    }

    public void Clear(string windowsDeviceId)
    {
        ArgumentNullException.ThrowIfNull(windowsDeviceId);

        // Removing an id that has no offer does nothing and does not throw.
        _offers.TryRemove(windowsDeviceId, out _);
    }

    public HwVaultFirmwareOffer? TryGet(string windowsDeviceId)
    {
        ArgumentNullException.ThrowIfNull(windowsDeviceId);

        // Null means no offer has been recorded since the last Clear.
        return _offers.TryGetValue(windowsDeviceId, out var offer) ? offer : null;
    }
}

/// <summary>
/// The newest firmware offered to one device.
/// </summary>
internal sealed record HwVaultFirmwareOffer(string FirmwareId, string Version, string? Variant);
