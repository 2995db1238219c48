/*
 * Tracks the vaults the watcher reports and opens a connection when one becomes available, unless
 * its vault id is suspended or already linked. A connect reserves the id in _connecting, connects
 * the transport, builds and initializes an HwVaultDevice, wires the connection's events, and then
 * moves the id into _links. Release marks a link Detached: the transport stays open, but the vault
 * is hidden from the connected ids and from TryGetConnectedDevice until ConnectAsync reattaches
 * it. DropAsync removes a link and closes it. All sets and maps are guarded by _gate, and events
 * and awaits run outside the lock.
 */
using Microsoft.Extensions.Logging;
using ZALNELIO.SDK.Client.Adapters;
using ZALNELIO.SDK.Client.Auth.Trust;
using ZALNELIO.SDK.Client.Connection;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Discovery;
using ZALNELIO.SDK.Client.Exceptions;

namespace ZALNELIO.SDK.Client.Management;

/// <summary>
/// Keeps the paired list from the watcher, connects a vault when it becomes available (unless its
/// reconnect is suspended or it was released), and forwards what its link reports.
/// </summary>
public sealed class HwVaultManager : IHwVaultManager
{
    private readonly IHwVaultWatcher _watcher;
    private readonly IHwVaultConnectionFactory _connectionFactory;
    private readonly IHwVaultTrustAnchors _trustAnchors;
    private readonly IWindowsPairingRemover? _pairingRemover;
    private readonly ILogger<HwVaultManager> _logger;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by Windows device id and holds the latest watcher report. The sets below differ:
    /// _available uses Windows ids, while _suspended, _connecting and _links use vault ids.
    /// </summary>
    private readonly Dictionary<string, PairedHwVault> _paired = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _available = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Vault ids whose automatic connect on availability is skipped.
    /// </summary>
    private readonly HashSet<string> _suspended = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Vault ids with a connect in flight, so a second concurrent connect for the same vault is
    /// skipped.
    /// </summary>
    private readonly HashSet<string> _connecting = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds both open and detached (released) links.
    /// </summary>
    private readonly Dictionary<string, Link> _links = new(StringComparer.OrdinalIgnoreCase);

    public HwVaultManager(IHwVaultWatcher watcher, IHwVaultConnectionFactory connectionFactory, IHwVaultTrustAnchors trustAnchors,
        ILogger<HwVaultManager> logger, IWindowsPairingRemover? pairingRemover = null, TimeProvider? time = null)
    {
        _watcher = watcher;
        _connectionFactory = connectionFactory;
        _trustAnchors = trustAnchors;
        _logger = logger;
        _pairingRemover = pairingRemover;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Each list is a snapshot copied under the lock, so callers can enumerate it while the maps
    /// change.
    /// </summary>
    public IReadOnlyList<PairedHwVault> PairedVaults { get { lock (_gate) return [.. _paired.Values]; } }

    /// <summary>
    /// Entries are keyed by vault id, but the Windows device ids are returned.
    /// </summary>
    public IReadOnlyCollection<string> ConnectedVaultIds { get { lock (_gate) return [.. _links.Values.Where(l => !l.Detached).Select(l => l.Device.WindowsDeviceId)]; } }

    public IReadOnlyCollection<string> DetachedVaultIds { get { lock (_gate) return [.. _links.Values.Where(l => l.Detached).Select(l => l.Device.WindowsDeviceId)]; } }

    public event EventHandler<HwVaultConnectedEventArgs>? ClientConnected;
    public event EventHandler<HwVaultDisconnectingEventArgs>? ClientDisconnecting;
    public event EventHandler<HwVaultDisconnectedEventArgs>? ClientDisconnected;
    public event EventHandler? PairedVaultsChanged;
    public event EventHandler<HwVaultRssiEventArgs>? RssiReceived;
    public event EventHandler<HwVaultButtonGestureEventArgs>? VaultButtonGestureReceived;
    public event EventHandler<HwVaultBatteryEventArgs>? VaultBatteryChanged;
    public event EventHandler<HwVaultUnsupportedEventArgs>? DeviceUnsupported;

    public void Start()
    {
        // Subscribes before starting so the watcher's first reports are not missed.
        _watcher.AvailabilityChanged += OnAvailabilityChanged;
        _watcher.Start();
    }

    public async Task StopAsync()
    {
        // The watcher is stopped first, so availability reports no longer start new connects
        // during the teardown.
        _watcher.Stop();
        _watcher.AvailabilityChanged -= OnAvailabilityChanged;
        string[] ids;
        // The keys are copied under the lock because DropAsync removes entries while the loop
        // awaits.
        lock (_gate) ids = [.. _links.Keys];
        foreach (string id in ids)
            await DisconnectAsync(id);
    }

    public async Task<ConnectResult> ConnectAsync(string id, ManualConnectRequest? request, CancellationToken cancellationToken = default)
    {
        PairedHwVault? vault;
        Link? reattached = null;
        lock (_gate)
        {
            // Find accepts either the Windows device id or the vault id.
            vault = Find(id);
            if (vault is null)
                return new ConnectResult(ConnectStatus.UnknownDevice);
            // Order of checks: an open link is skipped, a detached link is reattached, a vault
            // without an address is skipped, and a connect already in flight is skipped.
            if (_links.TryGetValue(vault.Id, out Link? link))
            {
                // A request brings a released vault back into a session; discovery's own connects never reach a linked vault.
                if (!link.Detached)
                    return new ConnectResult(ConnectStatus.SkippedAlreadyConnected);
                // Reattaching only flips the flag; the transport stays as it was.
                link.Detached = false;
                reattached = link;
            }
            else if (vault.BluetoothAddress == 0)
                return new ConnectResult(ConnectStatus.SkippedNoAddress);
            else if (!_connecting.Add(vault.Id))
                return new ConnectResult(ConnectStatus.SkippedAlreadyConnected);
        }

        if (reattached is not null)
        {
            // The same device object is announced again to ClientConnected.
            ClientConnected?.Invoke(this, new HwVaultConnectedEventArgs(reattached.Device));
            return new ConnectResult(ConnectStatus.Connected);
        }

        // A fresh connection is made for each attempt and is disposed if the attempt fails.
        IHwVaultConnection connection = _connectionFactory.CreateConnection();
        try
        {
            var control = await connection.ConnectAsync(vault.BluetoothAddress, cancellationToken);
            var device = new HwVaultDevice(vault.Id, vault.WindowsDeviceId, vault.DeviceName, vault.BluetoothAddress, connection, control, _trustAnchors, _time);
            // An identity refusal does not throw here, so the vault is still linked; any other
            // failure goes to the catch below.
            await device.InitializeAsync(cancellationToken);
            var link = new Link(device, connection);
            // The handlers are wired after initialization, so events raised during it are not
            // forwarded. The lost-link handler passes this link and runs DropAsync without
            // awaiting it.
            connection.ConnectionLost += (_, _) => _ = DropAsync(vault.Id, link, disconnect: false);
            // The serial is empty when unknown; RSSI events also carry whether the link is
            // detached.
            connection.RssiReceived += (_, rssi) => RssiReceived?.Invoke(this, new HwVaultRssiEventArgs(vault.WindowsDeviceId, device.SerialNumber ?? string.Empty, rssi, link.Detached));
            connection.ButtonGestureReceived += (_, gesture) => VaultButtonGestureReceived?.Invoke(this, new HwVaultButtonGestureEventArgs(vault.WindowsDeviceId, device.SerialNumber ?? string.Empty, gesture));
            connection.PowerStateReceived += (_, state) => VaultBatteryChanged?.Invoke(this, new HwVaultBatteryEventArgs(vault.WindowsDeviceId, state));
            // Releasing the reservation and storing the link happen in one lock, so no second
            // connect can start in between.
            lock (_gate)
            {
                _connecting.Remove(vault.Id);
                _links[vault.Id] = link;
            }
            _logger.LogInformation("Vault {VaultId} connected (serial {Serial}).", vault.Id, device.SerialNumber);
            ClientConnected?.Invoke(this, new HwVaultConnectedEventArgs(device));
            return new ConnectResult(ConnectStatus.Connected);
        }
        catch (Exception ex)
        {
            lock (_gate) _connecting.Remove(vault.Id);
            await connection.DisposeAsync();
            // Cancellation by the caller's token is rethrown without logging; any other failure is
            // logged and returned as Failed.
            if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
                throw;
            _logger.LogWarning(ex, "Vault {VaultId} failed to connect.", vault.Id);
            // Unreadable device info also raises DeviceUnsupported.
            if (ex is HwVaultUnsupportedDeviceInfoException unsupported)
                DeviceUnsupported?.Invoke(this, new HwVaultUnsupportedEventArgs { WindowsDeviceId = vault.WindowsDeviceId, DeviceName = vault.DeviceName, Error = unsupported });
            return new ConnectResult(ConnectStatus.Failed, ex);
        }
    }

    public Task DisconnectAsync(string id, CancellationToken cancellationToken = default)
    {
        Link? link;
        lock (_gate)
        {
            // Resolves either kind of id to the vault id that _links uses.
            string? vaultId = Find(id)?.Id;
            link = vaultId is null ? null : _links.GetValueOrDefault(vaultId);
            if (link is null)
                return Task.CompletedTask;
            id = vaultId!;
        }
        return DropAsync(id, link, disconnect: true);
    }

    public async Task<ReleaseOutcome> ReleaseAsync(string id, bool drop = false)
    {
        Link? link;
        lock (_gate)
        {
            link = LinkOf(id);
            // A link that is already detached counts as not connected.
            if (link is null || link.Detached)
                return ReleaseOutcome.NotConnected;
            // With drop set, Detached stays false, so DisconnectAsync raises the disconnecting and
            // disconnected events as usual.
            if (!drop)
                link.Detached = true;
        }

        if (drop)
        {
            await DisconnectAsync(id);
            return ReleaseOutcome.Disconnected;
        }
        // Both events are raised right away while the transport stays open; DropAsync skips them
        // later because the link is detached.
        ClientDisconnecting?.Invoke(this, new HwVaultDisconnectingEventArgs(link.Device.WindowsDeviceId));
        ClientDisconnected?.Invoke(this, new HwVaultDisconnectedEventArgs(link.Device.WindowsDeviceId));
        return ReleaseOutcome.Detached;
    }

    public async Task<bool> UnpairAsync(string id, CancellationToken cancellationToken = default)
    {
        PairedHwVault? vault;
        lock (_gate) vault = Find(id);
        if (vault is null)
            return false;

        // Disconnects first; if removing the pairing then fails, the vault remains in the paired
        // list but is already disconnected.
        await DisconnectAsync(vault.Id, cancellationToken);
        // Without a remover, only the host's own bookkeeping is removed.
        if (_pairingRemover is not null && !await _pairingRemover.RemoveAsync(vault.WindowsDeviceId, vault.Id, cancellationToken))
            return false;
        lock (_gate)
        {
            _paired.Remove(vault.WindowsDeviceId);
            _available.Remove(vault.WindowsDeviceId);
        }
        PairedVaultsChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void SetReconnectSuspended(string id, bool suspended)
    {
        PairedHwVault? vault;
        lock (_gate)
        {
            vault = Find(id);
            if (vault is null)
                return;
            // Suspending only blocks automatic connects; a link that is already open stays open.
            if (suspended)
            {
                _suspended.Add(vault.Id);
                return;
            }
            // Resuming connects only when the vault was actually suspended and is currently
            // available.
            if (!_suspended.Remove(vault.Id) || !_available.Contains(vault.WindowsDeviceId))
                return;
        }
        // Runs without awaiting, and the result is not used.
        _ = ConnectAsync(vault.WindowsDeviceId, null);
    }

    public IHwVaultDevice? TryGetConnectedDevice(string id)
    {
        lock (_gate)
            return LinkOf(id) is { Detached: false } link ? link.Device : null;
    }

    public string? GetSerialNumber(string id)
    {
        // Answers for detached links too.
        lock (_gate) return LinkOf(id)?.Device.SerialNumber;
    }

    public string? GetVaultId(string id)
    {
        lock (_gate) return Find(id)?.Id;
    }

    public bool IsDetached(string id)
    {
        lock (_gate) return LinkOf(id)?.Detached == true;
    }

    private void OnAvailabilityChanged(object? sender, HwVaultAvailabilityChangedEventArgs e)
    {
        // A missing name is stored as empty.
        var vault = new PairedHwVault(e.WindowsDeviceId, e.DeviceName ?? string.Empty, e.BluetoothAddress);
        bool changed, connect;
        lock (_gate)
        {
            changed = !_paired.TryGetValue(e.WindowsDeviceId, out PairedHwVault? known) || known != vault;
            _paired[e.WindowsDeviceId] = vault;
            if (e.IsAvailable)
                _available.Add(e.WindowsDeviceId);
            else
                _available.Remove(e.WindowsDeviceId);
            // The connect decision is taken under the lock and carried out after it is released.
            connect = e.IsAvailable && !_suspended.Contains(vault.Id) && !_links.ContainsKey(vault.Id);
        }
        if (changed)
            PairedVaultsChanged?.Invoke(this, EventArgs.Empty);
        if (connect)
            _ = ConnectAsync(e.WindowsDeviceId, null);
    }

    /// <summary>Ends a session: by request (<paramref name="disconnect"/>) or because the link was lost.</summary>
    private async Task DropAsync(string vaultId, Link link, bool disconnect)
    {
        lock (_gate)
        {
            // Returns when no link is stored under the id, so a second drop of the same link does
            // nothing.
            if (!_links.Remove(vaultId, out Link? current) || current != link)
                return;
        }
        // A released (detached) vault already left its session.
        if (!link.Detached)
            ClientDisconnecting?.Invoke(this, new HwVaultDisconnectingEventArgs(link.Device.WindowsDeviceId));
        try
        {
            // Only a requested drop disconnects first; a lost link is only disposed.
            if (disconnect)
                await link.Connection.DisconnectAsync();
            await link.Connection.DisposeAsync();
        }
        catch (Exception ex)
        {
            // Close failures are logged and not rethrown, so the disconnected event is still
            // raised.
            _logger.LogWarning(ex, "Vault {VaultId}: closing the link failed.", vaultId);
        }
        _logger.LogInformation("Vault {VaultId} disconnected.", vaultId);
        if (!link.Detached)
            ClientDisconnected?.Invoke(this, new HwVaultDisconnectedEventArgs(link.Device.WindowsDeviceId));
    }

    /// <summary>
    /// Looks up an exact Windows device id first, then scans by vault id; both comparisons ignore
    /// case.
    /// </summary>
    private PairedHwVault? Find(string id) =>
        _paired.GetValueOrDefault(id) ?? _paired.Values.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The link of the vault the id names, open or released (detached); null when it has none.</summary>
    private Link? LinkOf(string id) => Find(id) is { } vault ? _links.GetValueOrDefault(vault.Id) : null;

    private sealed class Link(HwVaultDevice device, IHwVaultConnection connection)
    {
        public HwVaultDevice Device { get; } = device;
        public IHwVaultConnection Connection { get; } = connection;
        /// <summary>
        /// Changed under _gate, and also read by the RSSI handler when it forwards an event.
        /// </summary>
        public bool Detached { get; set; }
    }
}
