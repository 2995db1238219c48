/*
 * Supervises the dongle link against the tracked vault in SuperviseAsync, which runs on Start and
 * on every link change, tracked-vault change and gate release. A foreign peer is dropped. When the
 * relay is up to the tracked vault the dongle is armed against, the vault manager is asked once to
 * connect to it. The semaphore serializes runs, and _attachRequested and _dropped carry state
 * between them so each attach and each drop is issued once per episode.
 */
using ZALNELIO.SDK.Client.Connection.Dongle;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using ZALNELIO.SDK.Client.Connection.Dongle.Session;
using Microsoft.Extensions.Logging;
using ZALNELIO.SDK.Client.Management;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault
{
    internal sealed class DongleLinkSupervisor : IDongleLinkSupervisor
    {
        private readonly IDongleSessionHost _host;
        private readonly IDongleVaultStatus _vaults;
        private readonly IHwVaultManager _hwVaultManager;
        private readonly IDongleLinkGate _linkGate;
        private readonly IDonglePairingStateMonitor _pairingState;
        private readonly ILogger<DongleLinkSupervisor> _logger;
        /// <summary>
        /// Admits one SuperviseAsync run at a time, because events can fire concurrently and the
        /// state fields below are read and written inside it.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        private volatile bool _started;

        /// <summary>
        /// Set once an attach is issued for the current relay-up episode. It is cleared when the
        /// relay goes down or a foreign peer appears, so the next relay-up attaches again.
        /// </summary>
        private bool _attachRequested;
        /// <summary>
        /// The foreign peer last disconnected, so repeated link events for that peer send no
        /// further disconnect. It is cleared once no foreign peer is seen.
        /// </summary>
        private DongleAddress? _dropped;

        public DongleLinkSupervisor(
            IDongleSessionHost host,
            IDongleVaultStatus vaults,
            IHwVaultManager hwVaultManager,
            IDongleLinkGate linkGate,
            IDonglePairingStateMonitor pairingState,
            ILogger<DongleLinkSupervisor> logger)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _vaults = vaults ?? throw new ArgumentNullException(nameof(vaults));
            _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
            _linkGate = linkGate ?? throw new ArgumentNullException(nameof(linkGate));
            _pairingState = pairingState ?? throw new ArgumentNullException(nameof(pairingState));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Start()
        {
            // A second Start is a no-op, so the handlers are not subscribed twice.
            if (_started)
                return;

            _started = true;

            _host.LinkChanged += OnLinkChanged;
            _vaults.Changed += OnVaultsChanged;
            _linkGate.Released += OnPairingGateReleased;

            // The dongle can already be linked when the service comes up, to the
            // vault we track or to a stranger.
            _ = SuperviseAsync();
        }

        public void Stop()
        {
            // Clearing _started makes any SuperviseAsync run still waiting on the semaphore return
            // without acting.
            _started = false;

            _host.LinkChanged -= OnLinkChanged;
            _vaults.Changed -= OnVaultsChanged;
            _linkGate.Released -= OnPairingGateReleased;
        }

        internal async Task SuperviseAsync()
        {
            await _gate.WaitAsync();
            try
            {
                // While any hold on the link gate is outstanding, such as during a
                // DongleLinkPause, nothing is done. The Released subscription reruns supervision
                // once the last hold goes.
                if (!_started || _linkGate.IsHeld)
                    return;

                DongleLinkState link = _host.Link;
                DongleTrackedVault? tracked = _vaults.Tracked;

                if (link.ForeignPeer is { } foreign)
                {
                    _attachRequested = false;
                    await DropAsync(_host.Session, foreign);
                    return;
                }

                _dropped = null;

                // The relay counts as up only in relay mode, with a tracked vault, and when armed
                // to that vault's address. For example, relay mode armed to another address gives
                // false and clears the attach request.
                bool relayUp = link.Relay && tracked is not null && link.Armed is { } armed && armed.SameDevice(tracked.Address);

                if (!relayUp)
                {
                    // Forget the request, so the next relay up to this vault attaches again.
                    _attachRequested = false;
                    return;
                }

                // Later link events in the same relay-up episode do not issue another connect.
                if (_attachRequested)
                    return;

                _attachRequested = true;
                Attach(tracked!);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Dongle link supervision failed.");
            }
            finally
            {
                _gate.Release();
            }
        }

        private void Attach(DongleTrackedVault tracked)
        {
            _logger.LogInformation("Dongle relay to {VaultId} is up; attaching.", tracked.VaultId);

            // Not awaited, so the link events keep being processed meanwhile.
            _ = Task.Run(async () =>
            {
                try
                {
                    // It passes no manual request and a default token, so Stop does not cancel an
                    // attach in flight.
                    ConnectResult result = await _hwVaultManager.ConnectAsync(tracked.VaultId, null, default);
                    _logger.LogInformation("Dongle attach to {VaultId}: {Status}.", tracked.VaultId, result.Status);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Dongle attach to {VaultId} failed: {Reason}", tracked.VaultId, ex.Message);
                }
            });
        }

        private void OnLinkChanged(object? sender, DongleLinkState e) => _ = SuperviseAsync();

        private void OnVaultsChanged(object? sender, EventArgs e) => _ = SuperviseAsync();

        private void OnPairingGateReleased(object? sender, EventArgs e) => _ = SuperviseAsync();

        /// <summary>
        /// Drops a peer the dongle is linked to but which it is not armed against.
        /// </summary>
        private async Task DropAsync(DongleSession? session, DongleAddress peer)
        {
            // Skips a peer already dropped, so the disconnect is not repeated while link events
            // for it keep arriving.
            if (_dropped is { } dropped && dropped.SameDevice(peer))
                return;

            if (session is null)
                return;

            // Fresh status is read because the triggering link state may be stale. The drop
            // proceeds only if the dongle is still connected to a peer other than its armed one.
            DongleStatus status = await session.GetStatusAsync(CancellationToken.None);
            if (!status.Connected ||
                status.Peer is not { } linked ||
                (status.Armed is { } armed && linked.SameDevice(armed)))
            {
                // Nothing to drop, or the link is the right one after all.
                _host.PollNow();
                return;
            }

            // Recorded before the disconnect, so a refusal or a throw still marks this peer as
            // dropped.
            _dropped = linked;

            _logger.LogWarning("Dongle is linked to {Peer}, which is not its armed peer; dropping the link.", linked);

            DongleReply reply = await session.DisconnectAsync(CancellationToken.None);
            if (!reply.IsOk)
                _logger.LogWarning("Dongle refused disconnect from {Peer}: {Reply}", linked, reply.Line);

            // Only where nothing can own the arm. A foreign arm owns it itself, a
            // second ranging call here would race its push handshake, and while
            // pairing is open the arm belongs to the pairing monitor, which would
            // end a verification that is waiting for tap two.
            if (status.Armed is not null && _pairingState.Current.Kind != DonglePairingStateKind.ArmedForAnotherVault)
            {
                reply = await session.ResumeAutoconnectAsync(CancellationToken.None);
                if (!reply.IsOk)
                    _logger.LogWarning("Dongle refused to resume autoconnect: {Reply}", reply.Line);
            }

            _host.PollNow();
        }
    }
}
