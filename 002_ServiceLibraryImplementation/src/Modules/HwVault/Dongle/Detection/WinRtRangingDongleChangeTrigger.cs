/*
 * Watches Windows device enumeration for serial devices matching one fixed USB vendor and product
 * id. Each added, removed or updated notification becomes a Changed event with no arguments, and
 * the subscriber must re-enumerate to learn what changed. Start and Stop are guarded by a lock: a
 * second Start while watching does nothing. Stop detaches the handlers before stopping the
 * watcher, so notifications that arrive afterwards are not forwarded.
 */
namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Detection;

using Microsoft.Extensions.Logging;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;
using Windows.Foundation;

/// <summary>
/// Raises <see cref="Changed"/> whenever a serial device with the ranging dongle's USB vendor and
/// product id is added, removed or updated. It only watches and never opens the port.
/// </summary>
internal sealed class WinRtRangingDongleChangeTrigger : IRangingDongleChangeTrigger
{
    private const ushort UsbVendorId = 6421;
    private const ushort RangingDongleProductId = 21005;

    private readonly ILogger<WinRtRangingDongleChangeTrigger> _logger;
    private readonly object _sync = new();
    private DeviceWatcher? _watcher;

    public event EventHandler? Changed;

    public WinRtRangingDongleChangeTrigger(ILogger<WinRtRangingDongleChangeTrigger> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Start()
    {
        lock (_sync)
        {
            if (_watcher is not null)
                return;

            // The selector limits the watcher to serial device interfaces of this vendor and
            // product, so other USB devices never raise Changed.
            var selector = SerialDevice.GetDeviceSelectorFromUsbVidPid(UsbVendorId, RangingDongleProductId);
            _watcher = DeviceInformation.CreateWatcher(selector);
            _watcher.Added += OnAdded;
            _watcher.Removed += OnRemoved;
            _watcher.Updated += OnUpdated;
            _watcher.Start();
        }

        _logger.LogInformation("Ranging dongle watcher started.");
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (_watcher is null)
                return;

            _watcher.Added -= OnAdded;
            _watcher.Removed -= OnRemoved;
            _watcher.Updated -= OnUpdated;

            // Stopping a watcher that is already stopping, or already stopped, throws.
            try
            {
                if (_watcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)
                    _watcher.Stop();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Ranging dongle watcher stop threw.");
            }
            // The field is cleared even when stopping threw, so a later Start builds a fresh
            // watcher instead of returning early.
            _watcher = null;
        }
    }

    private void OnAdded(DeviceWatcher sender, DeviceInformation args) => RaiseChanged();

    private void OnRemoved(DeviceWatcher sender, DeviceInformationUpdate args) => RaiseChanged();

    private void OnUpdated(DeviceWatcher sender, DeviceInformationUpdate args) => RaiseChanged();

    private void RaiseChanged()
    {
        try
        {
            // A throwing subscriber is logged rather than rethrown, so the exception does not
            // escape into the watcher's notification callback.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ranging dongle change handler threw.");
        }
    }
}
