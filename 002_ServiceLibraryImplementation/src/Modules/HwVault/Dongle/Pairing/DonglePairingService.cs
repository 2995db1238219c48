using ZALNELIO.SDK.Client.Connection.Dongle.Events;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using ZALNELIO.SDK.Client.Connection.Dongle.Session;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing;

/// <summary>
/// Pairing against a dongle vault, through the shared <see cref="IDongleSessionHost"/>.
/// </summary>
/// <remarks>
/// <para>
/// There is no host pairing loop for a dongle vault, and none is wanted: the dongle does the advertising,
/// the scanning and the connecting, so the app's job is to <b>ask</b> it to pair with a key and then to wait,
/// for however long the user takes to press that key's button, for the "ok"/"fail" that follows.
/// </para>
/// </remarks>
internal sealed class DonglePairingService : IDonglePairingService
{
    /// <summary>How long the user has to press the key's button once a pairing was requested.</summary>
    internal static readonly TimeSpan PairTimeout = TimeSpan.FromSeconds(35);

    private readonly IDongleSessionHost _host;
    private readonly IDonglePairingRecordStore _records;
    private readonly IDongleLinkGate _linkGate;
    private readonly TimeProvider _time;
    private readonly ILogger<DonglePairingService> _logger;

    private readonly object _sync = new();
    private readonly Dictionary<ulong, DongleVaultCandidate> _candidates = new();
    private DongleSession? _scanning;

    public event EventHandler<IReadOnlyList<DongleVaultCandidate>>? CandidatesChanged;

    public event EventHandler<DonglePairProgress>? ProgressChanged;


    public DonglePairingService(
        IDongleSessionHost host,
        IDonglePairingRecordStore records,
        IDongleLinkGate linkGate,
        TimeProvider time,
        ILogger<DonglePairingService> logger)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _records = records ?? throw new ArgumentNullException(nameof(records));
        _linkGate = linkGate ?? throw new ArgumentNullException(nameof(linkGate));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // The service follows link changes for as long as it lives, so an unplug during a scan is
        // noticed even when no call is in progress.
        _host.LinkChanged += OnLinkChanged;
    }

    public async Task<DongleDiscoveryStart> StartDiscoveryAsync(CancellationToken cancellationToken)
    {
        var session = _host.Session;
        if (session is null)
            return DongleDiscoveryStart.NoDongle;

        // One key, one vault: a key the dongle already has armed is already somebody's unlocker, and pairing
        // it again would re-key it. Refusing here is the app's half of a rule the page also applies.
        if (_host.Link.Armed is { } armed)
        {
            _logger.LogInformation("Add device refused: the dongle already has {Key} armed.", armed);
            return DongleDiscoveryStart.AlreadyPaired;
        }

        try
        {
            // Pairing appends a bond, and the dongle refuses once its slots are taken. Finding that out at
            // pairing time is a lot later than finding it at "Add device" time, so it is checked now.
            var bonds = await session.GetBondsAsync(cancellationToken);
            if (bonds.IsFull)
            {
                _logger.LogInformation(
                    "Add device: the dongle's bond pool is full ({Count}/{Capacity}).",
                    bonds.Bonds.Count, bonds.Capacity);
                return DongleDiscoveryStart.PoolFull;
            }

            // _scanning is set before subscribing, so StopTracking on the failure paths finds the
            // session and clears it.
            lock (_sync)
            {
                // Each discovery starts with an empty list, so keys seen in an earlier scan are
                // not offered again unless they advertise again.
                _candidates.Clear();
                _scanning = session;
            }
            // Subscribed before scanning is switched on, so no advertisement that arrives right
            // after the command is missed.
            session.EventReceived += OnDiscoveryEvent;

            var reply = await session.SetScanningAsync(true, cancellationToken);
            if (!reply.IsOk)
            {
                _logger.LogWarning("Dongle refused scan on: {Reply}", reply.Line);
                StopTracking(session);
                return DongleDiscoveryStart.Failed;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Add device: discovery could not start: {Reason}", ex.Message);
            StopTracking(session);
            return DongleDiscoveryStart.Failed;
        }

        _logger.LogInformation("Add device: discovery started.");
        // An empty list is raised so the page drops whatever it showed from a previous scan.
        RaiseCandidates(Array.Empty<DongleVaultCandidate>());
        return DongleDiscoveryStart.Started;
    }

    public async Task StopDiscoveryAsync()
    {
        DongleSession? session;
        // The session is read under the lock and used outside it, so no awaits happen while
        // holding _sync.
        lock (_sync)
            session = _scanning;
        if (session is null)
            return;

        // Tracking stops before scan-off is sent, so advertisements that arrive while the command
        // is in flight no longer update the candidates.
        StopTracking(session);

        try
        {
            // Cancellation is not passed here, and a failure is only logged. Discovery counts as
            // stopped either way, because tracking has already ended.
            await session.SetScanningAsync(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "scan off failed.");
        }

        _logger.LogInformation("Add device: discovery stopped.");
    }

    public async Task<DonglePairProgress> PairAsync(DongleAddress key, CancellationToken cancellationToken)
    {
        var session = _host.Session;
        if (session is null)
            return Report(new DonglePairProgress(key, DonglePairStage.Failed, "no-dongle"));

        // One key, one vault, enforced where the action is: the page's own copy of this rule depends on a
        // refresh it might have missed, and a dongle that already reports a vault needs nothing more to be
        // right — `pair` against it could only re-key that vault out from under it.
        if (_host.Link.Armed is { } armed)
        {
            _logger.LogInformation("Pairing {Key} refused: the dongle already has {Armed} armed.", key, armed);
            return Report(new DonglePairProgress(key, DonglePairStage.AlreadyPaired));
        }

        string? name;
        // The name is read before discovery stops. It comes from the last advertisement seen for
        // this key and is null if the key was never seen.
        lock (_sync)
            name = _candidates.GetValueOrDefault(key.Value)?.Name;

        // Discovery is turned off before the pair, not after it.
        await StopDiscoveryAsync();

        // Nothing is allowed to open a new link for the length of the pairing. Released when the whole flow
        // has ended, on every path.
        using var hold = _linkGate.Hold();

        // Continuations run asynchronously because TrySetResult is called from inside the dongle's
        // event handler. Without this, the rest of PairAsync, including arming and saving the
        // record, would run inline on the thread that delivers dongle events.
        var outcome = new TaskCompletionSource<DonglePairProgress>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The dongle's own events are the only outcome channel a pairing has. What can land here after a
        // pending is "ok"/"fail" addressed to this key, or the host's timeout — and that last one is taken
        // on OUR clock, because the dongle has no notion of how long a person is allowed.
        void OnPairEvent(object? sender, DongleEvent e)
        {
            switch (e)
            {
                // The order of these cases matters. "pending" only reports progress and leaves the
                // outcome open. "ok" must come before the catch-all below, which treats every
                // other stage for this key as a failure.
                case DonglePairEvent p when p.Stage == "pending" && p.Address.SameDevice(key):
                    _logger.LogInformation("Pairing {Key}: waiting for the key's button.", key);
                    Report(new DonglePairProgress(key, DonglePairStage.Pending));
                    break;

                case DonglePairEvent { Stage: "ok" } p when p.Address.SameDevice(key):
                    // TrySetResult, not SetResult, because only the first result counts and any
                    // later duplicate event is ignored.
                    outcome.TrySetResult(new DonglePairProgress(key, DonglePairStage.Paired));
                    break;

                // Any stage for this key other than pending or ok lands here. The dongle's reason
                // is used when it sent one, otherwise the stage name itself.
                case DonglePairEvent p when p.Address.SameDevice(key):
                    outcome.TrySetResult(new DonglePairProgress(key, DonglePairStage.Failed, p.Reason ?? p.Stage));
                    break;

                case DongleFailEvent { Reason: "bonds-full" }:
                    // The dongle's event for it names no address to match on, and this session pairs exactly
                    // one key at a time.
                    outcome.TrySetResult(new DonglePairProgress(key, DonglePairStage.PoolFull));
                    break;
            }
        }

        session.EventReceived += OnPairEvent;

        DonglePairProgress progress;
        try
        {
            // RemoveBondAsync returns null to mean "carry on". The `??` means the pair command is
            // sent only when no stale bond existed or its removal succeeded. A failed removal ends
            // the flow here.
            var done = await RemoveBondAsync(session, key, cancellationToken) ?? await RequestPairAsync(session, key, name, outcome.Task, cancellationToken);
            progress = done;

            if (progress.Stage == DonglePairStage.Paired)
                progress = await ArmAsync(session, key, name, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            progress = new DonglePairProgress(key, DonglePairStage.Failed, ex.Message);
        }
        finally
        {
            // Unsubscribed on every path. Events that arrive after this point can no longer affect
            // the outcome.
            session.EventReceived -= OnPairEvent;
        }

        _logger.LogInformation("Pairing {Key} ended as {Stage}{Reason}.", key, progress.Stage, progress.Reason is null ? string.Empty : $" ({progress.Reason})");

        // Without this a fresh vault sits at its seeded "Unknown" until the next poll, long after the dongle
        // already knows the answer.
        _host.PollNow();

        return Report(progress);
    }

    public async Task<bool> ClearBondPoolAsync(CancellationToken cancellationToken)
    {
        var session = _host.Session;
        if (session is null)
            return false;

        // Global, and says so: `unpair-all` takes *every* bond, so a setup with two vaults behind this
        // dongle loses both.
        _logger.LogWarning("Removing every bond from the dongle, on the user's request.");

        // False covers both the case with no dongle and a refusal by the dongle.
        var reply = await session.UnpairAllAsync(cancellationToken);
        if (!reply.IsOk)
            _logger.LogWarning("Dongle refused unpair all: {Reply}", reply.Line);

        return reply.IsOk;
    }


    /// <summary>
    /// If the dongle still holds a bond with the key, it is removed first, so that re-adding a vault just works.
    /// </summary>
    /// <returns>A finished (failed) result if the removal did not work; otherwise <c>null</c> to carry on.</returns>
    private async Task<DonglePairProgress?> RemoveBondAsync(DongleSession session, DongleAddress key, CancellationToken cancellationToken)
    {
        var bonds = await session.GetBondsAsync(cancellationToken);
        if (!bonds.Contains(key))
            return null;

        _logger.LogInformation("Pairing {Key}: the dongle is still bonded to it; removing the bond before pairing.", key);

        var removed = await session.UnpairAsync(key, cancellationToken);
        if (removed.IsOk)
            return null;

        _logger.LogWarning("Dongle refused to remove its bond with {Key}: {Reply}", key, removed.Line);
        return new DonglePairProgress(key, DonglePairStage.Failed, removed.Body);
    }

    /// <returns>The pairing's own outcome: the dongle's answer, a bonds-full refusal, or a timeout.</returns>
    private async Task<DonglePairProgress> RequestPairAsync(
        DongleSession session,
        DongleAddress key,
        string? name,
        Task<DonglePairProgress> outcome,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Pairing {Key} ({Name}).", key, name ?? "name unknown");

        var command = await session.PairAsync(key, cancellationToken);
        if (!command.IsOk)
        {
            // Real and retryable by the user, therefore its own stage rather than a reason string to parse.
            return command.Body.Contains("bonds-full", StringComparison.Ordinal)
                ? new DonglePairProgress(key, DonglePairStage.PoolFull)
                : new DonglePairProgress(key, DonglePairStage.Failed, command.Body);
        }

        try
        {
            // The timeout is counted only once the dongle has accepted the command, so a slow
            // command reply does not eat into the user's 35 seconds. Caller cancellation still
            // surfaces as OperationCanceledException.
            return await outcome.WaitAsync(PairTimeout, _time, cancellationToken);
        }
        catch (TimeoutException)
        {
            return new DonglePairProgress(key, DonglePairStage.TimedOut);
        }
    }

    /// <summary>
    /// Records the new vault and arms autoconnect.
    /// </summary>
    private async Task<DonglePairProgress> ArmAsync(DongleSession session, DongleAddress key, string? name, CancellationToken cancellationToken)
    {
        // Version may be null, in which case the record is saved under KeyOf(null).
        var deviceId = _host.Version?.Serial;

        // Recorded before arming.
        _records.Save(new DonglePairingRecord(DonglePairingRecordStore.KeyOf(deviceId), key, name, null, null, null));

        var armed = await session.ArmAutoconnectAsync(key, cancellationToken);
        if (!armed.IsOk)
        {
            // Bonded, but not yet the key's unlocker: the pairing itself stands.
            _logger.LogWarning("Dongle refused to arm {Key} after pairing: {Reply}", key, armed.Line);
            // The flow reports Failed even though the bond exists.
            return new DonglePairProgress(key, DonglePairStage.Failed, armed.Body);
        }

        _logger.LogInformation("{Key} is armed for autoconnect.", key);
        return new DonglePairProgress(key, DonglePairStage.Paired);
    }

    private void OnDiscoveryEvent(object? sender, DongleEvent e)
    {
        if (e is not DongleAdvertisementEvent { Peer: var peer })
            return;

        IReadOnlyList<DongleVaultCandidate> snapshot;
        lock (_sync)
        {
            // A later advertisement that carries no name keeps the name seen earlier, and the
            // signal strength is always replaced by the newest value.
            _candidates[peer.Address] = new DongleVaultCandidate(
                new DongleAddress(peer.Address, peer.AddressType),
                peer.Name ?? _candidates.GetValueOrDefault(peer.Address)?.Name,
                peer.Rssi);

            // Strongest first: between several keys is a nearness question, and the nearest one is the one
            // about to be pressed.
            snapshot = _candidates.Values.OrderByDescending(c => c.Rssi).ToArray();
        }

        RaiseCandidates(snapshot);
    }

    private void OnLinkChanged(object? sender, DongleLinkState e)
    {
        // Unplugging mid-discovery ends the scan with the session, which would otherwise leave the page on
        // "Scanning…" with no dongle to stop it from.
        DongleSession? session;
        lock (_sync)
            session = _scanning;

        // A session other than the host's current one means the scanning session was replaced or
        // is gone.
        if (session is not null && session != _host.Session)
            StopTracking(session);
    }

    private void StopTracking(DongleSession session)
    {
        session.EventReceived -= OnDiscoveryEvent;
        lock (_sync)
        {
            // ReferenceEquals so that stopping an old session cannot clear a newer scan that was
            // started meanwhile.
            if (ReferenceEquals(_scanning, session))
                _scanning = null;
        }
    }

    private void RaiseCandidates(IReadOnlyList<DongleVaultCandidate> candidates)
    {
        // Handler exceptions are logged and swallowed, so a faulty subscriber cannot break the
        // dongle's event dispatch or the pairing flow.
        try { CandidatesChanged?.Invoke(this, candidates); }
        catch (Exception ex) { _logger.LogError(ex, "Dongle candidate handler threw."); }
    }

    private DonglePairProgress Report(DonglePairProgress progress)
    {
        try { ProgressChanged?.Invoke(this, progress); }
        catch (Exception ex) { _logger.LogError(ex, "Dongle pairing progress handler threw."); }

        // The same value is returned, so callers can write `return Report(...)`.
        return progress;
    }
}
