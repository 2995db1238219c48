/*
 * Wraps another workstation unlocker so that each password or certificate logon first claims a
 * slot from a logon gate, then tells the gate whether the inner call came back accepted.
 * Connection state and the four events pass straight through to the inner unlocker, so subscribers
 * are attached to it directly. Both send methods go through one private helper that runs claim,
 * send and answer in that order.
 */
using System;
using System.Threading.Tasks;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.NamedPipes;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow
{
    /// <summary>
    /// <see cref="IWorkstationUnlocker"/> decorator that holds a logon slot for the
    /// in-flight phase (claim → send → verdict), so concurrent requests don't emit
    /// competing logons; the slot is released when the verdict arrives. Events forward.
    /// </summary>
    internal sealed class LogonGatedWorkstationUnlocker : IWorkstationUnlocker
    {
        private readonly IWorkstationUnlocker _inner;
        private readonly IHwVaultLogonGate _gate;

        public LogonGatedWorkstationUnlocker(IWorkstationUnlocker inner, IHwVaultLogonGate gate)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        }

        public bool IsConnected => _inner.IsConnected;

        public event EventHandler<ClientConnectedEventArgs>? Connected
        {
            add => _inner.Connected += value;
            remove => _inner.Connected -= value;
        }

        public event EventHandler<ClientDisconnectedEventArgs>? Disconnected
        {
            add => _inner.Disconnected += value;
            remove => _inner.Disconnected -= value;
        }

        public event EventHandler<Modules.CredentialProvider.Events.ProviderActivatedEventArgs>? ProviderActivated
        {
            add => _inner.ProviderActivated += value;
            remove => _inner.ProviderActivated -= value;
        }

        public event EventHandler<Modules.CredentialProvider.Events.CommandLinkPressedEventArgs>? CommandLinkPressed
        {
            add => _inner.CommandLinkPressed += value;
            remove => _inner.CommandLinkPressed -= value;
        }

        public Task<LogonResultWait> SendLogonRequest(string login, string password, string previousPassword, string? clientId = null)
            => SendGatedAsync(() => _inner.SendLogonRequest(login, password, previousPassword, clientId));

        public Task<LogonResultWait> SendCertLogonRequest(string username, string domain, string pin, string cardName,
            string readerName, string cspName, string clientId)
            => SendGatedAsync(() => _inner.SendCertLogonRequest(username, domain, pin, cardName, readerName, cspName, clientId));

        /// <summary>
        /// If ClaimAsync returns false, the inner unlocker is never called, Answered is skipped and
        /// Refused is returned. Otherwise Answered gets true only for Accepted. Any other wait
        /// result, including Refused from the inner call, counts as not accepted.
        /// </summary>
        private async Task<LogonResultWait> SendGatedAsync(Func<Task<LogonResultWait>> send)
        {
            // Claim failure → refused, not sent.
            if (!await _gate.ClaimAsync())
                return LogonResultWait.Refused;

            // An exception from send propagates to the caller before Answered runs.
            LogonResultWait result = await send();

            // Report the verdict to the gate.
            _gate.Answered(result == LogonResultWait.Accepted);
            return result;
        }
    }
}
