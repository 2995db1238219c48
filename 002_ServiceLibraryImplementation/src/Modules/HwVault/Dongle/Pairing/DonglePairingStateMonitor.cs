using ZALNELIO.SDK.Client.Connection.Dongle.Events;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using ZALNELIO.SDK.Client.Connection.Dongle.Session;
using ZALNELIO.SDK.Client.Management;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing
{
    /// <summary>
    /// Classifies which key the dongle is paired with: armed for the recorded key is known-paired; armed for any other key
    /// is Other vault, held off while the user decides; nothing armed falls back to the recorded key's persisted result,
    /// its bond (arming it again), or No vault; a dongle that is not read is Unknown. Reacts to the session host's link,
    /// to record changes, and to the release of the pairing gate.
    /// </summary>
    internal sealed class DonglePairingStateMonitor : IDonglePairingStateMonitor
    {
        /// <summary>How long to listen for the other key advertising its name before the scan stops regardless.</summary>
        internal static readonly TimeSpan NameScanTimeout = TimeSpan.FromSeconds(10);

        private readonly IDongleSessionHost _host;
        private readonly IDonglePairingRecordStore _records;
        private readonly IDongleLinkGate _linkGate;
        private readonly IHwVaultManager _hwVaultManager;
        private readonly TimeProvider _time;
        private readonly ILogger<DonglePairingStateMonitor> _logger;

        // One reconciliation at a time, so a stale writer cannot overwrite a newer outcome.
        private readonly SemaphoreSlim _gate = new(1, 1);

        // Published to and observed from outside this class; every read and every transition goes through this lock.
        private readonly object _sync = new();
        private readonly Dictionary<ulong, string> _advertisedNames = [];
        private DonglePairingState _current = DonglePairingState.Unknown;

        private volatile bool _started;
        private DongleSession? _eventSession;
        private DongleSession? _classifiedSession;
        private DonglePairingStateKind? _restoreResult;
        private DongleAddress? _heldOff;
        private DongleSession? _nameScanSession;
        private DongleAddress? _nameScanTarget;
        private CancellationTokenSource? _nameScanTimeout;

        public DonglePairingState Current
        {
            get { lock (_sync) return _current; }
        }

        public event EventHandler<DonglePairingState>? Changed;

        public DonglePairingStateMonitor(
            IDongleSessionHost host,
            IDonglePairingRecordStore records,
            IDongleLinkGate linkGate,
            IHwVaultManager hwVaultManager,
            TimeProvider time,
            ILogger<DonglePairingStateMonitor> logger)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _records = records ?? throw new ArgumentNullException(nameof(records));
            _linkGate = linkGate ?? throw new ArgumentNullException(nameof(linkGate));
            _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
            _time = time ?? throw new ArgumentNullException(nameof(time));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Start()
        {
            // Start is idempotent; a second call would subscribe every handler twice.
            if (_started)
                return;
            _started = true;
            _host.LinkChanged += OnLinkChanged;
            _records.Changed += OnRecordsChanged;
            _linkGate.Released += OnPairingGateReleased;
            // The management layer reports each vault it connects to; a match for the recorded key refreshes the
            // record's name and metadata.
            _hwVaultManager.ClientConnected += OnClientConnected;
            // The first classification runs without waiting for an event, so the state is set from
            // whatever the host already has.
            _ = ClassifyAsync();
        }

        public void Stop()
        {
            _started = false;
            _host.LinkChanged -= OnLinkChanged;
            _records.Changed -= OnRecordsChanged;
            _linkGate.Released -= OnPairingGateReleased;
            _hwVaultManager.ClientConnected -= OnClientConnected;
            CancelNameScan();
            // Unsubscribing session events also drops all remembered names.
            TrackEvents(null);
            SetState(DonglePairingState.Unknown);
        }

        /// <summary>
        /// The user chose to use the key the dongle is armed for: it is recorded as this workstation's key for the dongle
        /// and autoconnect resumes. Returns <c>false</c> when no other key is shown or no session is open, or when the
        /// dongle refuses to resume autoconnect.
        /// </summary>
        public async Task<bool> UseArmedVaultAsync(CancellationToken cancellationToken)
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                DonglePairingState? current = Current;
                // Only meaningful while another key is shown; a stale request after the state
                // moved on does nothing.
                if (current is null ||
                    current.Kind != DonglePairingStateKind.ArmedForAnotherVault ||
                    current.OtherVault is not { } other ||
                    _host.Session is not { } session)
                    return false;

                // The scan is stopped before the record changes, because saving raises a record
                // change that reclassifies.
                await StopNameScanAsync("the user chose to use the key");

                var serial = _host.Version?.Serial;
                _logger.LogInformation(
                    "Use this key: {Key} becomes this workstation's key for the dongle, replacing {Previous}.",
                    other,
                    _records.Get(serial)?.VaultAddress.ToString() ?? "(none)");

                // The address stored here is how classification recognises the armed key as this workstation's; the
                // remaining details are filled in when the key next connects.
                _records.Save(new DonglePairingRecord(
                    DonglePairingRecordStore.KeyOf(serial),
                    other,
                    current.OtherVaultName,
                    null,
                    null,
                    null));

                DongleReply reply =
                    await session.ResumeAutoconnectAsync(cancellationToken);
                if (!reply.IsOk)
                    _logger.LogWarning(
                        "Dongle refused to resume autoconnect for {Key}: {Reply}", other, reply.Line);

                // Known paired is published even when the dongle refused, since the record already
                // names this key; the return value tells the caller.
                SetState(new DonglePairingState(DonglePairingStateKind.Paired, null, null));
                _host.PollNow();
                return reply.IsOk;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// The user chose their own key, or to add another one. If the dongle still bonds the recorded key, it is armed
        /// for it again; otherwise autoconnect is turned off so the key can be added, and a stale record is dropped.
        /// </summary>
        public async Task<DongleUseKnownPairedVaultResult> UseKnownPairedVaultAsync(CancellationToken cancellationToken)
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                DongleSession? session = _host.Session;
                if (session is null)
                    return DongleUseKnownPairedVaultResult.Failed;

                await StopNameScanAsync("the user chose their own key or another one");

                var serial = _host.Version?.Serial;
                DonglePairingRecord? record = _records.Get(serial);
                // The recorded key is armed again only if the dongle still holds its bond; arming
                // an unbonded address would not reconnect.
                if (record is not null &&
                    (await session.GetBondsAsync(cancellationToken)).Contains(record.VaultAddress))
                {
                    _logger.LogInformation(
                        "Back to my key: arming {Key} again.", record.VaultAddress);
                    DongleReply arm =
                        await session.ArmAutoconnectAsync(record.VaultAddress, cancellationToken);
                    if (!arm.IsOk)
                    {
                        _logger.LogWarning(
                            "Dongle refused to arm {Key}: {Reply}", record.VaultAddress, arm.Line);
                        return DongleUseKnownPairedVaultResult.Failed;
                    }

                    // The verdict is set so that a later nothing-armed link in this session keeps
                    // Known paired without re-arming.
                    _restoreResult = DonglePairingStateKind.Paired;
                    SetState(new DonglePairingState(DonglePairingStateKind.Paired, null, null));
                    _host.PollNow();
                    return DongleUseKnownPairedVaultResult.Rearmed;
                }

                if (record is null)
                    _logger.LogInformation(
                        "Add another key: no key is recorded for the dongle; disarming autoconnect for Add device.");
                else
                    _logger.LogInformation(
                        "Back to my key: {Key} is not bonded to the dongle; disarming autoconnect for Add device.",
                        record.VaultAddress);

                DongleReply disarm = await session.DisarmAutoconnectAsync(cancellationToken);
                if (!disarm.IsOk)
                {
                    _logger.LogWarning(
                        "Dongle refused autoconnect off: {Reply}", disarm.Line);
                    return DongleUseKnownPairedVaultResult.Failed;
                }

                // The stale record is dropped so a later recovery does not resume an address that is no longer bonded.
                if (record is not null)
                    _records.Delete(serial);
                // No vault is published whether or not a record existed, so the user can add a
                // device.
                SetState(new DonglePairingState(DonglePairingStateKind.Unpaired, null, null));
                _host.PollNow();
                return DongleUseKnownPairedVaultResult.AddDevice;
            }
            finally
            {
                _gate.Release();
            }
        }

        internal async Task ClassifyAsync()
        {
            await _gate.WaitAsync();
            try
            {
                if (!_started)
                    return;

                DongleSession? session = _host.Session;
                DongleLinkState link = _host.Link;
                // Event tracking follows the host's current session, so advertisements from a
                // replaced session stop arriving here.
                TrackEvents(session);

                // An unread link publishes Unknown before the gate is checked, so a lost dongle is
                // reported even during a pairing transfer.
                if (session is null || !link.IsRead)
                {
                    // The dongle stopped being readable; whatever was being scanned for went with the link.
                    await StopNameScanAsync("the dongle's link is no longer read");
                    SetState(DonglePairingState.Unknown);
                    return;
                }

                // While the pairing gate is held, classification is skipped and the state is left
                // as it was; the gate's release runs it again.
                if (_linkGate.IsHeld)
                    return;

                // A new session object starts over: the restore verdict and the hold-off are per
                // session, so a reconnect restores and holds off afresh.
                if (!ReferenceEquals(session, _classifiedSession))
                {
                    _classifiedSession = session;
                    _restoreResult = null;
                    _heldOff = null;
                }

                var serial = _host.Version?.Serial;
                DonglePairingRecord? record = _records.Get(serial);

                DongleAddress? armed = link.Armed;
                // Another key is one that is armed but is not the recorded key's device; with no
                // record, any armed key counts as another key.
                DongleAddress? other = armed is { } armedNow && (record is null || !armedNow.SameDevice(record.VaultAddress))
                    ? armedNow
                    : null;
                DongleAddress? scanning = _nameScanTarget;
                // A running name scan is stopped when no other key is shown any more, when a
                // different key is now the other key, or when the session has changed since the
                // scan began.
                if (scanning is { } scannedFor && (other is not { } otherNow || !otherNow.SameDevice(scannedFor) ||
                    !ReferenceEquals(session, _nameScanSession)))
                    await StopNameScanAsync("the other-key state ended");

                if (armed is not { } armedAddress)
                {
                    await ClassifyNothingArmedAsync(session, serial, record);
                    return;
                }

                // Armed for the recorded key: it is this workstation's key, however its arm came about.
                if (other is null)
                {
                    SetState(new DonglePairingState(DonglePairingStateKind.Paired, null, null));
                    return;
                }

                SetState(new DonglePairingState(
                    DonglePairingStateKind.ArmedForAnotherVault, armedAddress, NameOf(armedAddress)));

                // While the choice is pending the other key is only held off; its bond and its record are kept.
                await HoldOffAsync(session, armedAddress, record);

                // Listen for what the other key is called. The scan ends at the first advertisement that names it, after
                // NameScanTimeout at the latest, or when the other-key state ends.
                await StartNameScanAsync(session, armedAddress);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Dongle key classification failed.");
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task ClassifyNothingArmedAsync(DongleSession session, string? serial, DonglePairingRecord? record)
        {
            if (record is null)
            {
                SetState(new DonglePairingState(DonglePairingStateKind.Unpaired, null, null));
                return;
            }

            // The restore verdict is taken once per session.
            if (_restoreResult is { } outcome)
            {
                SetState(new DonglePairingState(outcome, null, null));
                return;
            }

            // A status query answers where the dongle is armed right now; when something is armed, a poll brings the
            // link up to date and classification runs again.
            DongleStatus status = await session.GetStatusAsync();
            // The link said nothing was armed but the dongle says otherwise; no verdict is taken,
            // and the poll's link change runs classification again with the armed key.
            if (status.Armed is { })
            {
                _host.PollNow();
                return;
            }

            // The verdict is set before the bond query, so even when the query or the arm throws,
            // the session keeps answering No vault instead of retrying.
            _restoreResult = DonglePairingStateKind.Unpaired;

            // A record whose key is no longer bonded to the dongle is dropped.
            IReadOnlyList<DongleAddress> bonds = await session.GetBondsAsync();
            if (!bonds.Contains(record.VaultAddress))
            {
                _logger.LogInformation(
                    "Recorded key {Key} is no longer bonded to the dongle; dropping its record.", record.VaultAddress);
                _records.Delete(serial);
                SetState(new DonglePairingState(DonglePairingStateKind.Unpaired, null, null));
                return;
            }

            // Still bonded, and armed for nothing: arm the recorded key again, or answer No vault when the dongle refuses.
            _logger.LogInformation(
                "Dongle has nothing armed but is still bonded to {Key}; arming it again.", record.VaultAddress);
            DongleReply reply =
                await session.ArmAutoconnectAsync(record.VaultAddress);
            if (!reply.IsOk)
            {
                _logger.LogWarning(
                    "Dongle refused to arm {Key}: {Reply}", record.VaultAddress, reply.Line);
                SetState(new DonglePairingState(DonglePairingStateKind.Unpaired, null, null));
                return;
            }

            // The verdict is only upgraded after the dongle accepts the arm; a refusal leaves No
            // vault for the rest of the session.
            _restoreResult = DonglePairingStateKind.Paired;
            SetState(new DonglePairingState(DonglePairingStateKind.Paired, null, null));

            _host.PollNow();
        }

        /// <summary>
        /// Holds off the other key once per session: the dongle is told to disconnect it, and a refusal is only logged.
        /// </summary>
        private async Task HoldOffAsync(
            DongleSession session, DongleAddress other, DonglePairingRecord? record)
        {
            // Comparing with SameDevice means a new link change for the same key does not send
            // another disconnect.
            if (_heldOff is { } held && held.SameDevice(other))
                return;
            _heldOff = other;
            _logger.LogWarning(
                "Dongle is armed for {Other}, not this workstation's key {Own}; holding it off until the user decides.",
                other, record?.VaultAddress.ToString() ?? "(none recorded)");
            DongleReply reply = await session.DisconnectAsync();
            if (!reply.IsOk)
                _logger.LogWarning(
                    "Dongle refused disconnect from {Other}: {Reply}",
                    other, reply.Line);
        }

        /// <summary>
        /// Turns scanning on to learn what the other key is called, once per session. The scan ends when the key's name
        /// is seen, after <see cref="NameScanTimeout"/> at the latest, or when the other-key state ends. A key whose name
        /// is already known is not scanned for.
        /// </summary>
        private async Task StartNameScanAsync(DongleSession session, DongleAddress other)
        {
            // The session is marked before scanning is turned on, so a refused scan is not retried
            // in the same session.
            if (NameOf(other) is not null || ReferenceEquals(session, _nameScanSession))
                return;

            _nameScanSession = session;
            DongleReply reply = await session.SetScanningAsync(true);
            if (!reply.IsOk)
            {
                _logger.LogWarning(
                    "Dongle refused scan on for the name of {Key}: {Reply}", other, reply.Line);
                return;
            }

            _logger.LogInformation(
                "Scanning up to {Timeout} s for the name of {Key}.", NameScanTimeout.TotalSeconds, other);
            var timeout = new CancellationTokenSource();
            // The target and timeout are set only after the dongle accepts scanning; stopping
            // later relies on them to know that a scan is running.
            _nameScanTarget = other;
            _nameScanTimeout = timeout;
            _ = EndNameScanAfterTimeoutAsync(timeout);
        }

        private async Task EndNameScanAfterTimeoutAsync(CancellationTokenSource timeout)
        {
            try
            {
                // The delay runs on the injected TimeProvider, so a test clock can advance the ten
                // seconds.
                await Task.Delay(NameScanTimeout, _time, timeout.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // The check runs under the gate; it is false when the scan was already stopped or
            // replaced by a newer one in the meantime.
            await EndNameScanAsync(
                    () => ReferenceEquals(_nameScanTimeout, timeout), "no name was seen");
        }

        /// <summary>Ends the scan under the classification gate; a no-op when it is no longer the one in flight.</summary>
        private async Task EndNameScanAsync(Func<bool> stillRunning, string reason)
        {
            await _gate.WaitAsync();
            try
            {
                if (stillRunning())
                    await StopNameScanAsync(reason);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ending the name scan failed.");
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task StopNameScanAsync(string reason)
        {
            DongleAddress? scanFor = _nameScanTarget;
            // Returns when no scan is running, so a repeated stop neither logs nor sends scan off
            // again.
            if (!CancelNameScan())
                return;

            _logger.LogInformation("Name scan for {Key} ended: {Reason}.", (object?)scanFor, reason);
            DongleSession? session = _host.Session;
            // Scan off is only sent to the session that turned scanning on; a replaced session is
            // left alone.
            if (session is null || !ReferenceEquals(session, _nameScanSession))
                return;

            try
            {
                DongleReply stopped = await session.SetScanningAsync(false);
                if (!stopped.IsOk)
                    _logger.LogWarning(
                        "Dongle refused scan off after the name scan: {Reply}", stopped.Line);
            }
            catch (Exception ex)
            {
                // A failure to turn scanning off is only logged, so it cannot abort the
                // classification or user action that ended the scan.
                _logger.LogWarning("scan off after the name scan failed: {Reason}", ex.Message);
            }
        }

        private bool CancelNameScan()
        {
            CancellationTokenSource? timeout = _nameScanTimeout;
            if (timeout is null)
                return false;
            // The fields are cleared before Cancel, so a timeout task woken by the cancel finds
            // its source no longer current.
            _nameScanTarget = null;
            _nameScanTimeout = null;
            timeout.Cancel();
            timeout.Dispose();
            return true;
        }

        private void OnClientConnected(object? sender, HwVaultConnectedEventArgs e)
        {
            // Connections whose device id does not parse as a dongle address are ignored.
            if (DongleVaultId.TryParseAddress(e.WindowsDeviceId) is not { } vaultAddress)
                return;
            var serial = _host.Version?.Serial;
            DonglePairingRecord? record = _records.Get(serial);
            if (record is null || !record.VaultAddress.SameDevice(vaultAddress))
                return;

            // Each detail the vault reports replaces the recorded one; details it does not report are kept.
            _records.Save(record with
            {
                VaultName = e.Device.DeviceName ?? record.VaultName,
                VaultSerialNumber = e.Device.SerialNumber ?? record.VaultSerialNumber,
                FirmwareVersion = e.Device.FirmwareVersion ?? record.FirmwareVersion,
                LastConnectedUtc = _time.GetUtcNow()
            });
        }

        private void OnLinkChanged(object? sender, DongleLinkState e) => _ = ClassifyAsync();

        private void OnRecordsChanged(object? sender, EventArgs e) => _ = ClassifyAsync();

        // The gate released because a pairing transfer completed onto the dongle. A link change that arrived while the
        // gate was held was skipped by classification, so re-classifying here recovers the correct state.
        private void OnPairingGateReleased(object? sender, EventArgs e) => _ = ClassifyAsync();

        /// <summary>
        /// Remembers the names keys advertise; a name for the shown other key updates the published state and ends the
        /// name scan.
        /// </summary>
        private void OnSessionEvent(object? sender, DongleEvent e)
        {
            // Only advertisements carrying a non-empty name are kept; an empty name never replaces
            // a known one.
            if (e is not DongleAdvertisementEvent { Peer.Name: { Length: > 0 } name } advertisement)
                return;
            ulong address = advertisement.Peer.Address;

            DonglePairingState? refreshed = null;
            var endScan = false;
            lock (_sync)
            {
                // The name is recorded under the same lock that publishes the state, so a name
                // seen between classification and SetState is still picked up by NameOf.
                _advertisedNames[address] = name;
                if (_current is { Kind: DonglePairingStateKind.ArmedForAnotherVault, OtherVault: { } shown } &&
                    shown.Value == address)
                {
                    endScan = true;
                    // A name that matches the one already shown ends the scan without publishing a
                    // duplicate state.
                    if (_current.OtherVaultName != name)
                        refreshed = _current with { OtherVaultName = name };
                }
            }
            if (refreshed is not null)
                SetState(refreshed);
            if (endScan)
                _ = EndNameScanAsync(
                    () => _nameScanTarget is { } target && target.Value == address, "its name was seen");
        }

        private void TrackEvents(DongleSession? session)
        {
            DongleSession? previous;
            lock (_sync)
            {
                previous = _eventSession;
                if (ReferenceEquals(previous, session))
                    return;
                _eventSession = session;
                // Names are per session; a new or closed session starts with none known.
                _advertisedNames.Clear();
            }
            // Handlers are swapped outside the lock so the session's event raising cannot deadlock
            // against a handler waiting on the lock.
            if (previous is not null)
                previous.EventReceived -= OnSessionEvent;
            if (session is not null)
                session.EventReceived += OnSessionEvent;
        }

        private string? NameOf(DongleAddress address)
        {
            lock (_sync)
                return _advertisedNames.GetValueOrDefault(address.Value);
        }

        private void SetState(DonglePairingState state)
        {
            lock (_sync)
            {
                // An equal state is not published again, so subscribers only see real changes.
                if (_current == state)
                    return;
                _current = state;
            }
            _logger.LogInformation(
                "Dongle pairing state: {Kind}{Other}.",
                state.Kind,
                state.OtherVault is { } other ? $" ({other}, {state.OtherVaultName ?? "name unknown"})" : string.Empty);
            try
            {
                // Handlers run outside the lock; one that throws is logged so it cannot fail
                // classification or a user action.
                Changed?.Invoke(this, state);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Dongle pairing state handler threw.");
            }
        }
    }
}
