/*
 * Tracks whether the default Bluetooth adapter is both present and powered on, and raises
 * StateChanged when that combined value flips. Adapter watcher events and radio power events all
 * go to ScheduleEvaluate, which restarts a 400 ms delay so that a burst of notifications yields
 * one evaluation. Each evaluation holds a one-slot semaphore while it re-reads the default adapter
 * and its radio, moves the radio subscription to the radio it found, and compares the result with
 * the last recorded value. The first evaluation only records the value; later ones raise the event
 * when it differs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Valvavan.BLE.Windows.Helpers
{
    /// <summary>
    /// Windows implementation of <see cref="IBluetoothRadioMonitor"/> that observes the system default Bluetooth
    /// adapter in two complementary ways:
    ///
    /// 1. A <see cref="DeviceWatcher"/> on Bluetooth adapters detects attach/detach of the radio (e.g. a Bluetooth
    ///    dongle being plugged in or out).
    /// 2. A subscription to the system Bluetooth radio's <c>StateChanged</c> event detects power on/off
    ///    transitions of an already present adapter.
    ///
    /// The event raised to subscribers reflects the EFFECTIVE adapter state: no adapter is always reported as not
    /// ready, and only the very first evaluation does not raise an event.
    /// </summary>
    public sealed class BluetoothRadioMonitor : IBluetoothRadioMonitor, IDisposable
    {
        private readonly ILogger<BluetoothRadioMonitor> _logger;
        private Radio? _bluetoothRadio;
        private DeviceWatcher? _adapterWatcher;
        /// <summary>
        /// Cancels the pending debounce delay; it is replaced on every ScheduleEvaluate and only
        /// touched under _debounceGate.
        /// </summary>
        private CancellationTokenSource? _debounceCts;
        /// <summary>
        /// Serializes evaluations so that the adapter lookup, subscription switch and
        /// compare-and-notify steps of two evaluations never interleave.
        /// </summary>
        private readonly SemaphoreSlim _evaluateLock = new SemaphoreSlim(1, 1);
        private readonly object _debounceGate = new object();
        /// <summary>
        /// False until the first evaluation finishes, which sets it and records the state without
        /// raising StateChanged.
        /// </summary>
        private bool _evaluationPrimed;
        private bool _lastNotifiedIsOn;
        private bool _disposed;

        /// <summary>
        /// Reads false until the first evaluation has finished, whatever the hardware state is.
        /// </summary>
        public bool IsRadioPoweredOn => _lastNotifiedIsOn;

        public event EventHandler<BluetoothRadioStateChangedEventArgs>? StateChanged;

        /// <summary>
        /// Starts the watcher and the first evaluation without awaiting them, so the constructor
        /// returns before the state is known; InitializeAsync only logs failures.
        /// </summary>
        public BluetoothRadioMonitor(ILogger<BluetoothRadioMonitor> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Fire-and-forget initialization.
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Added events raised during the watcher's initial enumeration schedule debounced
                // evaluations; whichever evaluation takes the lock first primes the state.
                StartAdapterWatcher();
                await EvaluateAndNotifyCoreAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize Bluetooth radio monitor");
            }
        }

        private void StartAdapterWatcher()
        {
            try
            {
                // Matches any Bluetooth adapter, not just the default one; an add, remove or
                // update only triggers a fresh look at the default adapter.
                _adapterWatcher = DeviceInformation.CreateWatcher(BluetoothAdapter.GetDeviceSelector());
                _adapterWatcher.Added += AdapterWatcher_DeviceAdded;
                _adapterWatcher.Removed += AdapterWatcher_DeviceRemoved;
                _adapterWatcher.Updated += AdapterWatcher_DeviceUpdated;
                _adapterWatcher.Start();
                _logger.LogInformation("Bluetooth adapter DeviceWatcher started (USB attach/detach)");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start Bluetooth adapter DeviceWatcher");
            }
        }

        private void AdapterWatcher_DeviceAdded(DeviceWatcher sender, DeviceInformation args)
        {
            ScheduleEvaluate();
        }

        private void AdapterWatcher_DeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            ScheduleEvaluate();
        }

        private void AdapterWatcher_DeviceUpdated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            ScheduleEvaluate();
        }

        private void ScheduleEvaluate()
        {
            if (_disposed)
                return;

            lock (_debounceGate)
            {
                // Cancelling the old token ends its pending delay, so only the newest request
                // evaluates; for example, events at 0, 100 and 200 ms produce a single evaluation
                // at about 600 ms.
                _debounceCts?.Cancel();
                _debounceCts?.Dispose();
                _debounceCts = new CancellationTokenSource();
                var token = _debounceCts.Token;

                _ = DebouncedEvaluateAsync(token);
            }
        }

        private async Task DebouncedEvaluateAsync(CancellationToken ct)
        {
            try
            {
                // A cancelled delay throws OperationCanceledException, which is swallowed so that
                // a superseded request ends without evaluating.
                await Task.Delay(400, ct);
                await EvaluateAndNotifyCoreAsync();
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task EvaluateAndNotifyCoreAsync()
        {
            await _evaluateLock.WaitAsync();
            try
            {
                // A failed or empty adapter or radio lookup leaves these values null or false, so
                // the effective state falls back to off.
                BluetoothAdapter? adapter = null;
                try
                {
                    adapter = await BluetoothAdapter.GetDefaultAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "BluetoothAdapter.GetDefaultAsync failed while evaluating radio state");
                }

                Radio? newRadio = null;
                bool isOn = false;
                if (adapter != null)
                {
                    try
                    {
                        newRadio = await adapter.GetRadioAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "GetRadioAsync failed while evaluating radio state");
                    }

                    if (newRadio != null)
                    {
                        // Only RadioState.On counts as on; every other radio state reports false.
                        isOn = newRadio.State == RadioState.On;
                    }
                }

                // Runs before the priming check so the first evaluation also subscribes to power
                // changes; a null radio just drops the old subscription.
                SwitchRadioSubscription(newRadio);

                if (!_evaluationPrimed)
                {
                    _evaluationPrimed = true;
                    _lastNotifiedIsOn = isOn;
                    _logger.LogInformation("Bluetooth radio monitor primed: effective IsOn={IsOn}", isOn);
                    return;
                }

                // Fires only on a transition: off, then a dongle plugged in with its radio on,
                // gives one true; a later power-off gives one false; repeated unchanged results
                // give nothing.
                if (_lastNotifiedIsOn != isOn)
                {
                    _lastNotifiedIsOn = isOn;
                    _logger.LogInformation("Bluetooth effective state changed: {IsOn}", isOn);
                    // Invoked while the semaphore is held, so handlers finish before the next
                    // evaluation can start.
                    StateChanged?.Invoke(this, new BluetoothRadioStateChangedEventArgs(isOn));
                }
            }
            finally
            {
                _evaluateLock.Release();
            }
        }

        /// <summary>
        /// Switches the StateChanged subscription to the given radio, releasing the previous one.
        /// Does not fire StateChanged synchronously.
        /// </summary>
        private void SwitchRadioSubscription(Radio? newRadio)
        {
            // The same instance is already subscribed; returning avoids adding Radio_StateChanged
            // a second time.
            if (ReferenceEquals(_bluetoothRadio, newRadio))
            {
                return;
            }

            if (_bluetoothRadio != null)
            {
                try
                {
                    // Detaching from the previous radio keeps its power events from scheduling
                    // evaluations once a different radio, or none, is current.
                    _bluetoothRadio.StateChanged -= Radio_StateChanged;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to unsubscribe Bluetooth radio StateChanged");
                }
            }

            _bluetoothRadio = newRadio;

            if (_bluetoothRadio != null)
            {
                try
                {
                    _bluetoothRadio.StateChanged += Radio_StateChanged;
                    _logger.LogDebug("Subscribed to Bluetooth radio StateChanged");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to subscribe to Bluetooth radio StateChanged");
                }
            }
        }

        private void Radio_StateChanged(Radio sender, object args)
        {
            ScheduleEvaluate();
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Set first so that ScheduleEvaluate calls arriving from handlers during teardown
            // return early.
            _disposed = true;

            // Locked so the cancel-and-clear cannot interleave with ScheduleEvaluate replacing the
            // token source.
            lock (_debounceGate)
            {
                _debounceCts?.Cancel();
                _debounceCts?.Dispose();
                _debounceCts = null;
            }

            if (_adapterWatcher != null)
            {
                try
                {
                    _adapterWatcher.Added -= AdapterWatcher_DeviceAdded;
                    _adapterWatcher.Removed -= AdapterWatcher_DeviceRemoved;
                    _adapterWatcher.Updated -= AdapterWatcher_DeviceUpdated;
                    _adapterWatcher.Stop();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error stopping Bluetooth adapter DeviceWatcher");
                }

                _adapterWatcher = null;
            }

            // Passing null unsubscribes from the current radio and clears the field.
            SwitchRadioSubscription(null);

            _evaluateLock.Dispose();
        }
    }
}
