/*
 * Pauses the dongle link. PauseAsync takes a hold on the link gate, has the session disconnect and
 * await link-down, then returns a handle whose disposal resumes autoconnect and releases the hold.
 * Because DongleLinkSupervisor skips supervision while the gate is held, it does not react to the
 * dropped link during the pause. Both commands go through SendAsync, which logs instead of
 * throwing on a missing session, a refusal or an exception.
 */
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using ZALNELIO.SDK.Client.Connection.Dongle.Session;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault
{
    internal sealed class DongleLinkPause : IDongleLinkPause
    {
        private readonly IDongleSessionHost _host;
        private readonly IDongleLinkGate _gate;
        private readonly ILogger<DongleLinkPause> _logger;

        public DongleLinkPause(IDongleSessionHost host, IDongleLinkGate gate, ILogger<DongleLinkPause> logger)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<IAsyncDisposable> PauseAsync(CancellationToken cancellationToken)
        {
            // The hold is taken before disconnecting, so the gate already reads as held when the
            // link goes down.
            IDisposable hold = _gate.Hold();

            // Failures are only logged, so the resume handle is returned even if the disconnect
            // did not happen.
            await SendAsync("disconnect", session => session.DisconnectAndAwaitLinkDownAsync(cancellationToken));

            return new Resume(this, hold);
        }

        private async Task ResumeAsync(IDisposable hold)
        {
            try
            {
                // Resuming runs from disposal, so it uses CancellationToken.None, and the finally
                // releases the hold whatever the send does.
                await SendAsync("autoconnect", session => session.ResumeAutoconnectAsync(CancellationToken.None));
            }
            finally
            {
                hold.Dispose();
            }
        }

        private async Task SendAsync(string command, Func<DongleSession, Task<DongleReply>> send)
        {
            DongleSession? session = _host.Session;

            // A null or closed session makes the command a no-op with a warning.
            if (session is null || !session.IsOpen)
            {
                _logger.LogWarning("No dongle session to send {Command} to.", command);
                return;
            }

            try
            {
                DongleReply reply = await send(session);

                if (reply.IsOk)
                    _logger.LogInformation("Dongle {Command}: {Reply}", command, reply.Line);
                else
                    _logger.LogWarning("Dongle refused {Command}: {Reply}", command, reply.Line);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Dongle {Command} failed: {Reason}", command, ex.Message);
            }
        }

        private sealed class Resume : IAsyncDisposable
        {
            private readonly DongleLinkPause _pause;
            private readonly IDisposable _hold;
            private int _disposed;

            public Resume(DongleLinkPause pause, IDisposable hold)
            {
                _pause = pause;
                _hold = hold;
            }

            public async ValueTask DisposeAsync()
            {
                // Exchange ensures autoconnect is resumed and the hold released only on the first
                // DisposeAsync.
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                    await _pause.ResumeAsync(_hold);
            }
        }
    }
}
