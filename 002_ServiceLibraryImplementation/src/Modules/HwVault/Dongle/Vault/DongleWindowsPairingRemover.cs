/*
 * Unpairs a vault's bond on the dongle and then deletes this workstation's stored pairing record
 * for it. If there is no device id, the id is not a dongle address, there is no open session, or
 * the dongle refuses, the result is false. A refused unpair also leaves the record in place.
 */
using ZALNELIO.SDK.Client.Adapters;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault
{
    /// <summary>
    /// A dongle vault's pairing is the dongle's bond, not a Windows one: removing it unpairs the
    /// bond on the dongle and drops this workstation's record of it
    /// </summary>
    internal sealed class DongleWindowsPairingRemover : IWindowsPairingRemover
    {
        private readonly IDongleSessionHost _host;
        private readonly IDonglePairingRecordStore _records;
        private readonly ILogger<DongleWindowsPairingRemover> _logger;

        public DongleWindowsPairingRemover(IDongleSessionHost host, IDonglePairingRecordStore records, ILogger<DongleWindowsPairingRemover> logger)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _records = records ?? throw new ArgumentNullException(nameof(records));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<bool> RemoveAsync(string? windowsDeviceId, string vaultId, CancellationToken cancellationToken = default)
        {
            // The checks run in order, so the address is parsed only for a non-null id, and the
            // session is read only after the parse succeeds.
            if (windowsDeviceId is null || DongleVaultId.TryParseAddress(windowsDeviceId) is not { } address || _host.Session is not { } session)
                return false;

            var reply = await session.UnpairAsync(address, cancellationToken);
            if (!reply.IsOk)
            {
                _logger.LogWarning("Dongle refused to remove its bond with {VaultId}: {Reply}", vaultId, reply.Line);
                return false;
            }

            // The record store is keyed by the dongle's serial, which is null when the host has no
            // version. The record is deleted only if it names the address just unpaired.
            var serial = _host.Version?.Serial;
            if (_records.Get(serial) is { } record && record.VaultAddress.SameDevice(address))
                _records.Delete(serial);
            _host.PollNow();
            return true;
        }
    }
}
