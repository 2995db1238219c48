/*
 * Resumes ranging at most once per dongle session. TryResume runs on Start, on every link change
 * and on every change of the tracked vault. It goes ahead only when the dongle is armed on the
 * tracked vault's address and this session has not been handled yet. ResumeAsync then reads the
 * dongle's status, sends the resume command only when the dongle is not ranging, and asks the host
 * to poll. Stop unsubscribes and cancels any attempt in flight.
 */
using ZALNELIO.SDK.Client.Connection.Dongle.Session;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Ranging
{
    /// <summary>
    /// Resumes the dongle's ranging toward the tracked vault once per session: the arm survives on the
    /// dongle, so a dongle armed on the tracked vault but not ranging was left so when the workstation
    /// last exited
    /// </summary>
    internal sealed class DongleRangingController : IDongleRangingController
    {
        private readonly IDongleSessionHost _host;
        private readonly IDongleVaultStatus _vaults;
        private readonly ILogger<DongleRangingController> _logger;
        private readonly object _sync = new object();

        private CancellationTokenSource? _cts;
        //The session ranging was last resumed for, so a reopened dongle is resumed afresh
        private DongleSession? _resumedFor;

        public DongleRangingController(IDongleSessionHost host, IDongleVaultStatus vaults, ILogger<DongleRangingController> logger)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _vaults = vaults ?? throw new ArgumentNullException(nameof(vaults));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Start()
        {
            lock (_sync)
            {
                // Calling Start again while running does nothing.
                if (_cts is not null)
                    return;
                _cts = new CancellationTokenSource();
                // Cleared so that, after a restart, the session already open is handled again.
                _resumedFor = null;
            }

            _host.LinkChanged += OnLinkChanged;
            _vaults.Changed += OnVaultsChanged;
            // Called once directly so a session and tracked vault that already exist are handled
            // without waiting for an event.
            TryResume();
        }

        public void Stop()
        {
            // Unsubscribing comes first; an event already in flight then finds _cts null under the
            // lock and returns.
            _host.LinkChanged -= OnLinkChanged;
            _vaults.Changed -= OnVaultsChanged;

            lock (_sync)
            {
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = null;
            }
        }

        private void OnLinkChanged(object? sender, DongleLinkState e) => TryResume();

        private void OnVaultsChanged(object? sender, EventArgs e) => TryResume();

        private void TryResume()
        {
            // Read outside the lock and checked inside it.
            DongleSession? session = _host.Session;
            DongleTrackedVault? tracked = _vaults.Tracked;
            CancellationToken token;
            lock (_sync)
            {
                // A reopened dongle gives a new session object, so ReferenceEquals lets it through
                // while repeated events on the same session are skipped.
                if (_cts is null || session is null || tracked is null || ReferenceEquals(session, _resumedFor))
                    return;
                if (_host.Link.Armed is not { } armed || !armed.SameDevice(tracked.Address))
                    return;
                // Marked before the async work starts, so later events on this session start no
                // second attempt, even if this one fails.
                _resumedFor = session;
                token = _cts.Token;
            }

            // Not awaited; ResumeAsync catches its own exceptions.
            _ = ResumeAsync(session, tracked, token);
        }

        private async Task ResumeAsync(DongleSession session, DongleTrackedVault tracked, CancellationToken cancellationToken)
        {
            try
            {
                var status = await session.GetStatusAsync(cancellationToken);
                // A dongle that is already ranging is sent nothing.
                if (status.Ranging)
                    return;

                var reply = await session.ResumeAutoconnectAsync(cancellationToken);
                if (reply.IsOk)
                    _logger.LogInformation("Resumed ranging toward {VaultId}.", tracked.VaultId);
                else
                    _logger.LogWarning("Dongle refused to resume ranging toward {VaultId}: {Reply}", tracked.VaultId, reply.Line);
                // The host polls at once after the reply, whether or not the dongle accepted the
                // resume.
                _host.PollNow();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Stopped: the sweep is abandoned.
            }
            catch (Exception ex)
            {
                // The failure is only logged; _resumedFor stays set, so this session is not tried
                // again.
                _logger.LogWarning(ex, "Resuming ranging toward {VaultId} failed.", tracked.VaultId);
            }
        }
    }
}
