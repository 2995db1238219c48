/*
 * Wraps a Windows watcher and a dongle watcher behind one watcher and also serves as the transport
 * selection other routers read. Events from both inner watchers are always received, but they are
 * forwarded only when their transport is the current one. Start and Stop drive only the active
 * watcher, and Select refuses to change transport while started. Callers must therefore Select
 * before Start, and switch only between Stop and the next Start.
 */
using SolriRio.Common.PubSubMessages;
using ZALNELIO.SDK.Client.Discovery;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Transport;

/// <summary>Routes discovery events through the selected HwVault transport.</summary>
internal sealed class HwVaultTransportWatcher : IHwVaultWatcher, IDisposable, IHwVaultTransportSelection
{
    private readonly object _sync = new();
    private readonly IHwVaultWatcher _windows;
    private readonly IHwVaultWatcher _dongle;
    private readonly ILogger<HwVaultTransportWatcher> _logger;
    /// <summary>
    /// Holds the enum's zero value until Select is called; Active treats any value but Dongle as
    /// Windows.
    /// </summary>
    private HwVaultTransport _current;
    /// <summary>
    /// True between Start and Stop. Because Select rejects a change while this is set, the watcher
    /// Stop reaches is the same one Start started.
    /// </summary>
    private bool _started;

    public HwVaultTransportWatcher(
        IHwVaultWatcher windows,
        IHwVaultWatcher dongle,
        ILogger<HwVaultTransportWatcher> logger)
    {
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
        _dongle = dongle ?? throw new ArgumentNullException(nameof(dongle));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _windows.AvailabilityChanged += OnWindowsAvailabilityChanged;
        _windows.InitialEnumerationCompleted += OnWindowsInitialEnumerationCompleted;
        _dongle.AvailabilityChanged += OnDongleAvailabilityChanged;
        _dongle.InitialEnumerationCompleted += OnDongleInitialEnumerationCompleted;
    }

    public event EventHandler<HwVaultAvailabilityChangedEventArgs>? AvailabilityChanged;

    public event EventHandler? InitialEnumerationCompleted;

    public HwVaultTransport Current
    {
        get
        {
            lock (_sync)
                return _current;
        }
    }

    public void Select(HwVaultTransport transport)
    {
        lock (_sync)
        {
            // Re-selecting the current transport succeeds even while started, because it returns
            // before the started check.
            if (_current == transport)
                return;

            if (_started)
                throw new InvalidOperationException("The ZALNELIO transport can only be switched while the vault manager is stopped.");

            _current = transport;
        }

        _logger.LogInformation("ZALNELIO transport selected: {Transport}.", transport);
    }

    public void Start()
    {
        IHwVaultWatcher active;
        lock (_sync)
        {
            _started = true;
            // The active watcher is picked under the lock but started outside it, so the inner
            // Start and any handler it triggers run without _sync held.
            active = Active();
        }

        active.Start();
    }

    public void Stop()
    {
        IHwVaultWatcher active;
        lock (_sync)
        {
            _started = false;
            active = Active();
        }

        active.Stop();
    }

    public void Dispose()
    {
        // Stops the active watcher before the handlers are detached.
        Stop();
        _windows.AvailabilityChanged -= OnWindowsAvailabilityChanged;
        _windows.InitialEnumerationCompleted -= OnWindowsInitialEnumerationCompleted;
        _dongle.AvailabilityChanged -= OnDongleAvailabilityChanged;
        _dongle.InitialEnumerationCompleted -= OnDongleInitialEnumerationCompleted;
    }

    private IHwVaultWatcher Active()
    {
        return _current == HwVaultTransport.Dongle ? _dongle : _windows;
    }

    private bool IsActive(HwVaultTransport transport)
    {
        lock (_sync)
            return _current == transport;
    }

    private void OnWindowsAvailabilityChanged(object? sender, HwVaultAvailabilityChangedEventArgs e)
    {
        if (IsActive(HwVaultTransport.WindowsBluetooth))
            AvailabilityChanged?.Invoke(this, e);
    }

    private void OnWindowsInitialEnumerationCompleted(object? sender, EventArgs e)
    {
        if (IsActive(HwVaultTransport.WindowsBluetooth))
            InitialEnumerationCompleted?.Invoke(this, e);
    }

    private void OnDongleAvailabilityChanged(object? sender, HwVaultAvailabilityChangedEventArgs e)
    {
        if (IsActive(HwVaultTransport.Dongle))
            AvailabilityChanged?.Invoke(this, e);
    }

    private void OnDongleInitialEnumerationCompleted(object? sender, EventArgs e)
    {
        if (IsActive(HwVaultTransport.Dongle))
            InitialEnumerationCompleted?.Invoke(this, e);
    }
}
