/*
 * Maps the password manager's storage interface onto a vault device session, with one session call
 * per operation. Only enumeration reshapes its reply. It copies each record's id and value into an
 * AccountStorageRecord list.
 */
using SolriRio.Common.PasswordManager;
using ZALNELIO.SDK.Client.Commands.Model.Storage;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Exceptions;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// The password manager's storage on a connected vault: each call is the vault's own storage
/// command over the session it was built with.
/// </summary>
internal sealed class HwVaultAccountStorage : IAccountStorage
{
    private readonly IHwVaultDevice _session;

    public HwVaultAccountStorage(IHwVaultDevice session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// The id returned is the one carried in the vault's write reply, not the recordId argument.
    /// </summary>
    public async Task<ushort> WriteAsync(byte tableId, ushort recordId, byte[] data, CancellationToken cancellationToken)
        => (await _session.StorageWriteAsync(new StorageWriteRequest(tableId, recordId, data), cancellationToken)).RecordId;

    public Task<byte[]?> ReadIfExistsAsync(byte tableId, ushort recordId, CancellationToken cancellationToken)
        => _session.StorageReadAsync(tableId, recordId, cancellationToken);

    public Task<bool> DeleteAsync(byte tableId, ushort recordId, CancellationToken cancellationToken)
        => _session.StorageDeleteAsync(tableId, recordId, cancellationToken);

    public async Task<IReadOnlyList<AccountStorageRecord>> EnumerateAsync(byte tableId, ushort startRecordId, CancellationToken cancellationToken)
    {
        var reply = await _session.StorageEnumerateAsync(tableId, startRecordId, cancellationToken);
        // ToList materializes the projection, so callers get a fixed list rather than a deferred
        // query over the reply.
        return reply.Records.Select(r => new AccountStorageRecord(r.RecordId, r.Value)).ToList();
    }

    public async Task<string?> GetOtpAsync(byte otpTableId, ushort recordId, CancellationToken cancellationToken)
        => await _session.GetTotpAsync(otpTableId, recordId, cancellationToken);

    /// <summary>
    /// Only a command failure with no auth reason becomes null. A failure that carries an auth
    /// reason, and any other exception, still propagates to the caller.
    /// </summary>
    public async Task<ulong?> TryGetStorageCounterAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _session.GetStorageCounterAsync(cancellationToken);
        }
        catch (HwVaultCommandException ex) when (ex.AuthReason is null)
        {
            // The vault refused the command: it has no counter to report.
            return null;
        }
    }
}
