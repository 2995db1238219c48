/*
 * Works out which paired key, if any, the ranging dongle is armed on, by combining the host's link
 * state with the pairing record stored for the dongle's serial. Reevaluate is the single path for
 * this and runs at construction, on Start, and on every link or record change. While started, the
 * watcher reports availability up or down for the key. Independently of start, it raises Changed
 * when the tracked vault or the bond-lost flag changes.
 */
using SolriRio.Common.PubSubMessages;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using ZALNELIO.SDK.Client.Discovery;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;

/// <summary>
/// Announces the paired key as an ZALNELIO candidate while the ranging dongle is
/// armed on it.
/// </summary>
internal sealed class DongleVaultWatcher : IHwVaultWatcher, IDisposable, IDongleVaultStatus
{
    private readonly object _sync = new();
    private readonly IDongleSessionHost _host;
    private readonly IDonglePairingRecordStore _records;
    private readonly ILogger<DongleVaultWatcher> _logger;
    private bool _started;
    /// <summary>
    /// _tracked is what the current link and record say, while _reported is what availability
    /// events last announced.
    /// </summary>
    private DongleTrackedVault? _tracked;
    private DongleTrackedVault? _reported;
    private bool _bondLost;

    public DongleVaultWatcher(IDongleSessionHost host, IDonglePairingRecordStore records, ILogger<DongleVaultWatcher> logger)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _records = records ?? throw new ArgumentNullException(nameof(records));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _host.LinkChanged += OnLinkChanged;
        _records.Changed += OnRecordsChanged;
        Reevaluate();
    }

    public DongleTrackedVault? Tracked
    {
        get
        {
            lock (_sync)
                return _tracked;
        }
    }

    public event EventHandler<HwVaultAvailabilityChangedEventArgs>? AvailabilityChanged;

    public event EventHandler? InitialEnumerationCompleted;

    public event EventHandler? Changed;

    public void Start()
    {
        lock (_sync)
        {
            // A repeated Start does nothing, so InitialEnumerationCompleted is not raised twice.
            if (_started)
                return;
            _started = true;
        }

        // Late subscribers are part of the contract.
        Reevaluate();
        RaiseInitialEnumerationCompleted();
    }

    public void Stop()
    {
        lock (_sync)
        {
            _started = false;
            // Clearing _reported without an unavailable event makes the next Start announce the
            // tracked key again.
            _reported = null;
        }
    }

    public bool IsBondLost(string windowsDeviceId)
    {
        // Yields false when nothing is tracked, since _bondLost is only set together with a
        // tracked vault.
        lock (_sync)
            return _bondLost && string.Equals(_tracked?.VaultId, windowsDeviceId, StringComparison.OrdinalIgnoreCase);
    }

    public DonglePairingRecord? RecordFor(string windowsDeviceId)
    {
        // Needs a session and a record stored under the dongle's serial. The record is returned
        // when its derived vault id matches, whether or not the dongle is armed on it.
        if (_host.Session == null || _records.Get(_host.Version?.Serial) is not { } record)
            return null;
        return string.Equals(DongleVaultId.For(record.VaultAddress), windowsDeviceId, StringComparison.OrdinalIgnoreCase)
            ? record
            : null;
    }

    public void Dispose()
    {
        Stop();
        _host.LinkChanged -= OnLinkChanged;
        _records.Changed -= OnRecordsChanged;
    }

    private void OnLinkChanged(object? sender, DongleLinkState e) => Reevaluate();

    private void OnRecordsChanged(object? sender, EventArgs e) => Reevaluate();

    private void Reevaluate()
    {
        var link = _host.Link;
        var record = _host.Session == null ? null : _records.Get(_host.Version?.Serial);
        // Example: a record for key A with the link armed on A tracks A; armed on B, not armed, or
        // no session gives null.
        var tracked = record != null &&
                      link.Armed is { } armed &&
                      armed.SameDevice(record.VaultAddress)
            ? new DongleTrackedVault(DongleVaultId.For(record.VaultAddress), record.VaultAddress, record.VaultName)
            : null;
        var bondLost = tracked != null && link.BondLost;

        DongleTrackedVault? stale = null;
        DongleTrackedVault? next = null;
        bool portalChanged;
        lock (_sync)
        {
            // portalChanged is computed even when stopped, whereas availability changes are
            // produced only while started.
            portalChanged = _tracked != tracked || _bondLost != bondLost;
            _tracked = tracked;
            _bondLost = bondLost;
            if (_started && _reported != tracked)
            {
                // If the new tracked vault keeps the reported vault id, no unavailable event is
                // sent, only a fresh available one. A change to null reports the old key as gone.
                stale = _reported?.VaultId == tracked?.VaultId ? null : _reported;
                next = tracked;
                _reported = tracked;
            }
        }

        // Low-level candidate availability is separate from the portal's
        // Windows-BLE-shaped status below.
        if (stale != null)
        {
            // Events fire after the lock is released, and the stale key is announced before the
            // next one.
            _logger.LogInformation("Dongle key {Address} is no longer tracked.", stale.Address);
            RaiseAvailability(stale, false);
        }
        if (next != null)
        {
            _logger.LogInformation("Dongle key {Address} is tracked as {VaultId}.", next.Address, next.VaultId);
            RaiseAvailability(next, true);
        }
        if (portalChanged)
            RaiseChanged();
    }

    private void RaiseAvailability(DongleTrackedVault key, bool isAvailable)
    {
        // A throwing handler is logged instead of propagating into Reevaluate, so the events that
        // follow are still raised.
        try
        {
            AvailabilityChanged?.Invoke(this, new HwVaultAvailabilityChangedEventArgs
            {
                WindowsDeviceId = key.VaultId,
                BluetoothAddress = key.Address.Value,
                DeviceName = key.Name,
                IsAvailable = isAvailable
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dongle watcher availability handler threw.");
        }
    }

    private void RaiseInitialEnumerationCompleted()
    {
        try
        {
            InitialEnumerationCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dongle watcher enumeration handler threw.");
        }
    }

    private void RaiseChanged()
    {
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dongle vault status handler threw.");
        }
    }
}
