/*
 * Turns the password manager's record storage calls into this vault client's storage RPCs and
 * turns each reply into a value or an exception. Reads, deletes and TOTP lookups treat a missing
 * record as an ordinary answer (null or false), while writes and enumeration have no such case.
 * Every other failure goes through Failed, which picks the exception by the IPC error code.
 */
using SolriRio.Common.HwVault;
using SolriRio.Common.PasswordManager;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Modules.HwVaultAuthentication;

namespace SolriRio.Services;

/// <summary>
/// The password manager's storage on one vault, reached through the service's per-vault RPCs. A
/// call refused for an ended PIN session or a required PIN change throws
/// <see cref="HwVaultAuthenticationRequiredException"/>; any other failure a
/// <see cref="HwVaultStorageException"/>.
/// </summary>
internal sealed class HwVaultSessionAccountStorage : IAccountStorage
{
    /// <summary>
    /// Set once and used by all six operations; the instance holds no other state.
    /// </summary>
    private readonly IHwVaultSessionClient _client;

    public HwVaultSessionAccountStorage(IHwVaultSessionClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public async Task<ushort> WriteAsync(byte tableId, ushort recordId, byte[] data, CancellationToken cancellationToken)
    {
        var result = await _client.StorageWriteAsync(tableId, recordId, data, cancellationToken);
        // The caller gets the record id from the vault's reply, not the recordId it asked for.
        return result.IsSuccess ? result.Value.RecordId : throw Failed("write", result.Failure);
    }

    public async Task<byte[]?> ReadIfExistsAsync(byte tableId, ushort recordId, CancellationToken cancellationToken)
    {
        var result = await _client.StorageReadAsync(tableId, recordId, cancellationToken);
        if (result.IsSuccess)
            return result.Value;
        // A missing record gives null instead of an exception, so a caller can probe without
        // catching. For example, reading a record id that was never written returns null.
        return IsRecordNotFound(result.Failure) ? null : throw Failed("read", result.Failure);
    }

    public async Task<bool> DeleteAsync(byte tableId, ushort recordId, CancellationToken cancellationToken)
    {
        var result = await _client.StorageDeleteAsync(tableId, recordId, cancellationToken);
        if (result.IsSuccess)
            return true;
        // true means the vault deleted the record and false means there was none. Either way the
        // record is absent afterwards.
        return IsRecordNotFound(result.Failure) ? false : throw Failed("delete", result.Failure);
    }

    public async Task<IReadOnlyList<AccountStorageRecord>> EnumerateAsync(byte tableId, ushort startRecordId, CancellationToken cancellationToken)
    {
        var result = await _client.StorageEnumerateAsync(tableId, startRecordId, cancellationToken);
        if (!result.IsSuccess)
            throw Failed("enumerate", result.Failure);
        // Only the records in this one reply are copied into the storage contract's type; an empty
        // reply gives an empty list.
        return result.Value.Records.Select(r => new AccountStorageRecord(r.RecordId, r.Value)).ToList();
    }

    public async Task<string?> GetOtpAsync(byte otpTableId, ushort recordId, CancellationToken cancellationToken)
    {
        var result = await _client.GetTotpAsync(otpTableId, recordId, cancellationToken);
        if (result.IsSuccess)
            return result.Value;
        // A record with no OTP entry on the vault gives null rather than an error.
        return IsRecordNotFound(result.Failure) ? null : throw Failed("TOTP", result.Failure);
    }

    public async Task<ulong?> TryGetStorageCounterAsync(CancellationToken cancellationToken)
    {
        var result = await _client.GetStorageSessionCounterAsync(cancellationToken);
        if (result.IsSuccess)
            return result.Value;
        // The vault refused the command: it has no counter to report.
        return result.Failure?.Code == HwVaultIpcErrorCode.HwVaultInvalidState ? null : throw Failed("storage counter", result.Failure);
    }

    /// <summary>
    /// A null failure compares unequal, so it never counts as not found.
    /// </summary>
    private static bool IsRecordNotFound(HwVaultIpcFailure? failure) => failure?.Code == HwVaultIpcErrorCode.RecordNotFound;

    /// <summary>
    /// An ended PIN session and a required PIN change both become the authentication exception, the
    /// second with its flag set. Any other code is wrapped with the operation's name: a failed read
    /// with code C gives HwVaultStorageException("read", C).
    /// </summary>
    private static Exception Failed(string operation, HwVaultIpcFailure? failure) => failure?.Code switch
    {
        HwVaultIpcErrorCode.NotAuthenticated => new HwVaultAuthenticationRequiredException(),
        HwVaultIpcErrorCode.PinChangeRequired => new HwVaultAuthenticationRequiredException(pinChangeRequired: true),
        // A failed result without a failure is not a known error.
        { } code => new HwVaultStorageException(operation, code),
        null => new HwVaultStorageException(operation, HwVaultIpcErrorCode.Unknown),
    };
}
