/*
 * Watches WMI for power-management events and for changes to the operating-system instance, and
 * raises SystemSuspending, PowerStatusChanged, SystemResumed and SystemRebooted from them. The
 * constructor records the current boot time as a baseline. Start connects the two watchers, and
 * Stop or Dispose stops them. Resume events go through a one-slot semaphore and a flag, so only
 * the first resume after each suspend raises SystemResumed. The handler on
 * SystemEvents.PowerModeChanged only logs. WMI raises EventArrived on its own threads, so
 * subscribers should expect calls on those threads.
 */
using Microsoft.Extensions.Logging;
using System.Management;
using SolriRio.Common.Threading;
using Microsoft.Win32;

namespace ServiceLibrary.Implementation.Modules.PowerMonitoring;

public partial class WmiSystemMonitor : IDisposable
{
    private readonly ILogger<WmiSystemMonitor> _logger;
    private ManagementEventWatcher _powerWatcher;
    private ManagementEventWatcher _bootWatcher;
    private DateTime _lastKnownBootTime;
    private bool _isDisposed;

    public event EventHandler<PowerEventArgs> SystemResumed;
    public event EventHandler<PowerEventArgs> SystemSuspending;
    public event EventHandler<BootTimeChangedEventArgs> SystemRebooted;
    public event EventHandler<PowerEventArgs> PowerStatusChanged;


    /// <summary>
    /// The semaphore starts with 1 permit and allows at most 1, so the resume handlers run one at a
    /// time.
    /// </summary>
    SemaphoreQueue _resumeSemaphore = new SemaphoreQueue(1, 1);
    /// <summary>
    /// Starts true, so the first resume after Start raises SystemResumed even if no suspend was
    /// seen. A Suspend event sets it back to true, and raising SystemResumed sets it to false.
    /// </summary>
    bool _canRaiseSystemResumed = true;

    public WmiSystemMonitor(ILogger<WmiSystemMonitor> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _lastKnownBootTime = GetCurrentBootTime();
    }

    public void Start()
    {
        if (_isDisposed)
            throw new ObjectDisposedException(nameof(WmiSystemMonitor));

        try
        {
            _logger.LogInformation("Starting WMI system monitoring...");

            // If the boot watcher fails, Start rethrows while the power watcher is already
            // running; it keeps running until Stop or Dispose.
            StartPowerEventMonitoring();
            StartBootTimeMonitoring();

            SystemEvents.PowerModeChanged += OnPowerModeChanged;

            _logger.LogInformation("WMI system monitoring started successfully. Current boot time: {bootTime}",
                _lastKnownBootTime);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start WMI monitoring");
            throw;
        }
    }

    /// <summary>
    /// Builds arguments but raises none of this class's events; every event comes from the WMI
    /// watchers.
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        try
        {
            _logger.LogDebug("PowerModeChanged event received: Mode={mode} at {time}",
                e.Mode, DateTimeOffset.Now);

            PowerEventArgs args = new PowerEventArgs
            {
                Timestamp = DateTimeOffset.Now
            };

            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    _logger.LogDebug("OnPowerModeChanged: System is suspending.");
                    break;

                case PowerModes.Resume:
                    _logger.LogDebug("OnPowerModeChanged: System is resuming.");
                    break;

                case PowerModes.StatusChange:
                    _logger.LogDebug("OnPowerModeChanged: Power status has changed (AC/Battery).");
                    break;

                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OnPowerModeChanged: Error handling power mode change");
        }
    }

    /// <summary>
    /// Detaches the WMI handlers and logs any exception instead of throwing, so Dispose can call it
    /// safely. The watchers are kept for Dispose to release.
    /// </summary>
    public void Stop()
    {
        try
        {
            _logger.LogInformation("Stopping WMI system monitoring...");

            if (_powerWatcher != null)
            {
                _powerWatcher.Stop();
                _powerWatcher.EventArrived -= OnPowerEventArrived;
            }

            if (_bootWatcher != null)
            {
                _bootWatcher.Stop();
                _bootWatcher.EventArrived -= OnBootTimeChanged;
            }

            _logger.LogInformation("WMI system monitoring stopped");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping WMI monitoring");
        }
    }

    private void StartPowerEventMonitoring()
    {
        try
        {
            var scope = new ManagementScope(@"root\CIMV2");
            scope.Connect();

            // Win32_PowerManagementEvent is pushed by WMI, so this watcher does not poll.
            var query = new WqlEventQuery("SELECT * FROM Win32_PowerManagementEvent");

            _powerWatcher = new ManagementEventWatcher(scope, query);
            _powerWatcher.EventArrived += OnPowerEventArrived;
            _powerWatcher.Start();

            _logger.LogInformation("Power event monitoring started");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start power event monitoring");
            throw;
        }
    }

    private void StartBootTimeMonitoring()
    {
        try
        {
            var scope = new ManagementScope(@"root\CIMV2");
            scope.Connect();

            // This query is polled every 10 seconds and fires on any property change of the OS
            // instance, not just a boot-time change. OnBootTimeChanged therefore filters by
            // comparing boot times.
            var query = new WqlEventQuery(
                "__InstanceModificationEvent",
                TimeSpan.FromSeconds(10),
                "TargetInstance ISA 'Win32_OperatingSystem'");

            _bootWatcher = new ManagementEventWatcher(scope, query);
            _bootWatcher.EventArrived += OnBootTimeChanged;
            _bootWatcher.Start();

            _logger.LogInformation("Boot time monitoring started");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start boot time monitoring");
            throw;
        }
    }


    private void OnPowerEventArrived(object sender, EventArrivedEventArgs e)
    {
        try
        {
            // A missing EventType property or a non-numeric value throws here; the exception is
            // logged by the catch below.
            var eventType = e.NewEvent.Properties["EventType"].Value.ToString();
            var eventTypeInt = int.Parse(eventType);

            _logger.LogDebug("Power event received: EventType={eventType} at {time}",
                eventType, DateTimeOffset.Now);

            var args = new PowerEventArgs
            {
                EventType = (PowerEventType)eventTypeInt,
                Timestamp = DateTimeOffset.Now
            };

            switch (eventTypeInt)
            {
                case (int)PowerEventType.Suspend:
                    _logger.LogDebug("System entering suspend/hibernate");
                    // Re-arms resume reporting, so the next resume event after this suspend raises
                    // SystemResumed.
                    _canRaiseSystemResumed = true;
                    SystemSuspending?.Invoke(this, args);

                    break;

                case (int)PowerEventType.PowerStatusChange:
                    _logger.LogDebug("Power status changed (battery/AC)");
                    PowerStatusChanged?.Invoke(this, args);
                    break;

                // Several resume kinds can be reported for one wake. For example, after Suspend
                // sets the flag, ResumeAutomatic raises SystemResumed and clears the flag, and a
                // following ResumeSuspend is dropped.
                case (int)PowerEventType.ResumeAutomatic:
                case (int)PowerEventType.ResumeSuspend:
                case (int)PowerEventType.ResumeCritical:
                    // OnSystemResumed is async void, so this call returns at its first await
                    // without waiting for it to finish.
                    OnSystemResumed(this, args);
                    break;

                default:
                    _logger.LogDebug("Unhandled power event type: {eventType}", eventType);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling power event");
        }
    }

    /// <summary>
    /// The semaphore makes the check and the clearing of _canRaiseSystemResumed one step, even when
    /// WMI delivers two resume events on different threads at once.
    /// </summary>
    private async void OnSystemResumed(object sender, PowerEventArgs args)
    {
        try
        {
            await _resumeSemaphore.WaitAsync();

            if (_canRaiseSystemResumed)
            {
                _logger.LogDebug("System resumed from sleep/hibernate");
                _canRaiseSystemResumed = false;

                SystemResumed?.Invoke(this, args);
            }
        }
        finally
        {
            // Released in finally, so a throwing SystemResumed handler does not block later
            // resumes.
            _resumeSemaphore.Release();
        }
    }

    private void OnBootTimeChanged(object sender, EventArrivedEventArgs e)
    {
        try
        {
            var targetInstance = (ManagementBaseObject)e.NewEvent["TargetInstance"];

            string bootTimeString = targetInstance["LastBootUpTime"]?.ToString();
            if (string.IsNullOrEmpty(bootTimeString))
            {
                _logger.LogWarning("LastBootUpTime is null or empty");
                return;
            }

            // Converts the WMI datetime string to a local DateTime so it can be compared with the
            // baseline.
            var newBootTime = ManagementDateTimeConverter.ToDateTime(bootTimeString);

            // Only a later boot time counts. For example, with a baseline of 08:00, a poll
            // reporting 08:00 is ignored, while one reporting 09:30 raises the event with 08:00 as
            // previous and 09:30 as current.
            if (newBootTime > _lastKnownBootTime)
            {
                _logger.LogWarning("System reboot detected!");
                _logger.LogInformation("Previous boot: {prev}, New boot: {new}",
                    _lastKnownBootTime, newBootTime);

                var args = new BootTimeChangedEventArgs
                {
                    PreviousBootTime = _lastKnownBootTime,
                    CurrentBootTime = newBootTime,
                    Timestamp = DateTimeOffset.Now
                };

                // The baseline is updated before the event is raised, so a handler that throws
                // does not cause the same reboot to be reported on the next poll.
                _lastKnownBootTime = newBootTime;
                SystemRebooted?.Invoke(this, args);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling boot time change event");
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The _isDisposed guard makes repeat calls do nothing. Stop runs before the watchers are
    /// disposed, so their handlers are detached first.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed) return;

        if (disposing)
        {
            Stop();
            _powerWatcher?.Dispose();
            _bootWatcher?.Dispose();

            _logger.LogInformation("WmiSystemMonitor disposed");
        }

        _isDisposed = true;
    }
}


/// <summary>
/// EventType holds the WMI event code cast to PowerEventType; the PowerModeChanged path leaves it
/// at its default.
/// </summary>
public class PowerEventArgs : EventArgs
{
    public PowerEventType EventType { get; init; }
    public DateTimeOffset Timestamp { get; init; }
}

public class BootTimeChangedEventArgs : EventArgs
{
    public DateTime PreviousBootTime { get; init; }
    public DateTime CurrentBootTime { get; init; }
    public DateTimeOffset Timestamp { get; init; }
}
