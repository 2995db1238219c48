/*
 * Keeps password manager accounts in an IAccountStorage as rows in four tables that share one
 * record id per account. The account list is built by walking the storage id link table and
 * decoding each linked AccountData row. The list is cached together with the storage counter it
 * was read under. Every public operation except InvalidateCache takes _cacheGate first and then
 * calls private Core helpers that assume the gate is held. The semaphore is not reentrant, so
 * those helpers must never call the public methods.
 */
using SolriRio.Common.PasswordManager.Storage;
using Microsoft.Extensions.Logging;

namespace SolriRio.Common.PasswordManager;

public sealed class PasswordManagerService : IPasswordManagerService
{
    /// <summary>
    /// Caps how many times GetAccountsAsync re-reads while the storage counter keeps moving.
    /// </summary>
    private const int MaxReadAttempts = 3;

    /// <summary>
    /// The same record id is used in all four tables, so an account's link, password, OTP and data
    /// rows line up.
    /// </summary>
    private const byte StorageIdTableId = 1;
    private const byte PasswordTableId = 2;
    private const byte OtpTableId = 3;
    private const byte AccountDataTableId = 4;

    // Cached records together with the counter they were read under.
    private List<AccountRecord>? _accountsCache;
    /// <summary>
    /// Null whenever _accountsCache is null; a cache is only trusted while this matches the
    /// storage's current counter.
    /// </summary>
    private ulong? _cacheCounter;
    private readonly SemaphoreSlim _cacheGate = new(1, 1);

    private readonly IAccountStorage _storage;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<PasswordManagerService> _logger;

    public PasswordManagerService(IAccountStorage storage, TimeProvider timeProvider, ILogger<PasswordManagerService> logger)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<IReadOnlyList<AccountRecord>> LoadAccountsAsync(CancellationToken cancellationToken)
    {
        await _cacheGate.WaitAsync(cancellationToken);
        try
        {
            // Returns an array copy so callers never hold the cached list itself.
            return (await GetAccountsAsync(cancellationToken)).ToArray();
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    public async Task<AccountRecord> SaveOrUpdateAccountAsync(SaveAccountRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A whitespace-only name is rejected before the gate is taken.
        if (string.IsNullOrWhiteSpace(request.Name)) throw new ArgumentException("Account name must not be empty.", nameof(request));

        await _cacheGate.WaitAsync(cancellationToken);
        try
        {
            return await SaveOrUpdateAccountCoreAsync(request, cancellationToken);
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    private async Task<AccountRecord> SaveOrUpdateAccountCoreAsync(SaveAccountRequest request, CancellationToken cancellationToken)
    {
        var accounts = await GetAccountsAsync(cancellationToken);
        // A null or empty id creates a new account with a fresh 16-byte id; any other id updates
        // the matching account or, if none matches, creates one under that id.
        var storageId = request.StorageId is { Length: > 0 } id ? id : CreateStorageId();
        var existing = accounts.FirstOrDefault(a => StorageIdEquals(a.StorageId, storageId));
        // Stays 0 for a new account; the id returned by the first write is then used for every
        // later write.
        ushort recordId = existing?.RecordId ?? 0;

        // Merge with the existing account: an update must not wipe a value the caller left blank.
        var name = request.Name.Trim();
        // A new account with no login type becomes WebApp.
        var loginType = request.LoginType ?? existing?.LoginType ?? LoginType.WebApp;
        var apps = request.Apps ?? existing?.Apps;
        var urls = request.Urls ?? existing?.Urls;
        // The timestamp is not merged: a null value takes the current UTC time even on an update.
        var timestampUnixSeconds = request.TimestampUnixSeconds ?? (uint)_timeProvider.GetUtcNow().ToUnixTimeSeconds();
        var allowedWorkstations = request.AllowedWorkstations ?? existing?.AllowedWorkstations;

        // Login is taken from the request as it is, so unlike apps and urls a null login is
        // encoded as null on an update.
        var payload = PasswordManagerAccountCodec.Encode(name, request.Login, apps, urls, loginType, timestampUnixSeconds, allowedWorkstations);
        // AccountData is written first because its returned record id keys the three writes after
        // it.
        recordId = await _storage.WriteAsync(AccountDataTableId, recordId, payload, cancellationToken);

        // StorageId is always (re)written alongside the payload so the link the enumerator
        // relies on (StorageIdLink table) can never point at a missing AccountData record.
        await _storage.WriteAsync(StorageIdTableId, recordId, storageId, cancellationToken);

        // A present password or OTP is written; an absent one leaves the stored record untouched.
        if (request.Password is { Length: > 0 })
            await _storage.WriteAsync(PasswordTableId, recordId, request.Password, cancellationToken);

        if (request.OtpSecret is { Length: > 0 })
        {
            var otp = OtpTableId;
            // Null flags fall back to the shared DefaultOtpFlags instance.
            var otpFlags = request.OtpFlags ?? OtpFlags.DefaultOtpFlags;
            var otpPayload = OtpStorageRecordCodec.Encode(request.OtpSecret, otpFlags);
            await _storage.WriteAsync(otp, recordId, otpPayload, cancellationToken);
        }

        // Built from the merged values rather than read back from storage.
        var saved = new AccountRecord
        {
            RecordId = recordId,
            StorageId = storageId,
            Name = name,
            Login = request.Login,
            Apps = apps,
            Urls = urls,
            LoginType = loginType,
            TimestampUnixSeconds = timestampUnixSeconds,
            AllowedWorkstations = allowedWorkstations
        };

        // Our own write changed the counter, so anything cached is stale.
        DropCache();
        return saved;
    }

    public async Task SetPasswordAsync(byte[] storageId, byte[] password, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(password);
        // An empty password throws here, whereas SaveOrUpdateAccountAsync just skips writing it.
        if (password.Length == 0) throw new ArgumentException("Password must not be empty.", nameof(password));

        await _cacheGate.WaitAsync(cancellationToken);
        try
        {
            // Throws InvalidOperationException when no account has this storage id.
            ushort recordId = await RequireRecordIdCoreAsync(storageId, cancellationToken);
            await _storage.WriteAsync(PasswordTableId, recordId, password, cancellationToken);
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    public async Task DeleteAccountAsync(byte[] storageId, CancellationToken cancellationToken)
    {
        await _cacheGate.WaitAsync(cancellationToken);
        try
        {
            await DeleteAccountCoreAsync(storageId, cancellationToken);
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    private async Task DeleteAccountCoreAsync(byte[] storageId, CancellationToken cancellationToken)
    {
        // An unknown storage id makes the delete a no-op.
        ushort? recordId = await ResolveRecordIdCoreAsync(storageId, cancellationToken);
        if (recordId is null) return;

        // The link is removed first; since enumeration starts from the link table, the account
        // stops being listed even if a later delete throws.
        bool storageIdLinkDeleted = await _storage.DeleteAsync(StorageIdTableId, recordId.Value, cancellationToken);
        bool passwordDeleted = await _storage.DeleteAsync(PasswordTableId, recordId.Value, cancellationToken);
        bool otpDeleted = await _storage.DeleteAsync(OtpTableId, recordId.Value, cancellationToken);
        bool accountDataDeleted = await _storage.DeleteAsync(AccountDataTableId, recordId.Value, cancellationToken);

        // The four results only feed the log below; a false result does not stop the delete.
        DropCache();
        _logger.LogInformation("Deleted account with StorageId {StorageId}. AccountData deleted: {AccountDataDeleted}, Password deleted: {PasswordDeleted}, OTP deleted: {OtpDeleted}, StorageIdLink deleted: {StorageIdLinkDeleted}", Convert.ToHexString(storageId), accountDataDeleted, passwordDeleted, otpDeleted, storageIdLinkDeleted);
    }

    public async Task<byte[]?> GetPasswordAsync(byte[] storageId, CancellationToken cancellationToken)
    {
        await _cacheGate.WaitAsync(cancellationToken);
        try
        {
            ushort recordId = await RequireRecordIdCoreAsync(storageId, cancellationToken);
            // Null when the account exists but has no stored password.
            return await _storage.ReadIfExistsAsync(PasswordTableId, recordId, cancellationToken);
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    public async Task<string?> GetOtpAsync(byte[] storageId, CancellationToken cancellationToken)
    {
        await _cacheGate.WaitAsync(cancellationToken);
        try
        {
            ushort recordId = await RequireRecordIdCoreAsync(storageId, cancellationToken);
            return await _storage.GetOtpAsync(OtpTableId, recordId, cancellationToken);
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    /// <summary>
    /// Clears the cache without taking _cacheGate.
    /// </summary>
    public void InvalidateCache()
    {
        DropCache();
    }

    private async Task<List<AccountRecord>> GetAccountsAsync(CancellationToken cancellationToken)
    {
        int attempt = 1;
        while (true)
        {
            // A null counter means the storage cannot report one; such reads are never cached and
            // never served from the cache.
            ulong? before = await _storage.TryGetStorageCounterAsync(cancellationToken);
            if (before is not null && _accountsCache is not null && _cacheCounter == before)
                return _accountsCache;

            var records = await EnumerateAccountsFromStorageAsync(cancellationToken);

            // The second counter read is skipped when the first one already failed.
            ulong? after = before is null ? null : await _storage.TryGetStorageCounterAsync(cancellationToken);

            // The read is only cacheable when the storage reported the same counter
            // before and after it - otherwise we cannot tell which state it saw.
            if (after is not null && after == before)
            {
                _accountsCache = records;
                _cacheCounter = after;
                return records;
            }

            // The storage changed while we were reading, so this snapshot may mix old and new
            // records.
            DropCache();

            // Without both counters the read cannot be checked, so it is returned once and not
            // retried.
            if (before is null || after is null)
            {
                _logger.LogWarning("PasswordManager: the account read could not be checked against the storage counter; returning it without caching.");
                return records;
            }
            // For example, counters 5 to 6, then 6 to 7, then 7 to 8: the third read is returned
            // uncached.
            if (attempt >= MaxReadAttempts)
            {
                _logger.LogWarning("PasswordManager: storage changed during {Attempts} consecutive account reads; returning the last one without caching.", attempt);
                return records;
            }

            _logger.LogInformation("PasswordManager: storage changed during the account read ({Before} -> {After}); re-reading.", before.Value, after.Value);
            attempt++;
        }
    }

    private void DropCache()
    {
        _accountsCache = null;
        _cacheCounter = null;
    }

    private async Task<List<AccountRecord>> EnumerateAccountsFromStorageAsync(CancellationToken cancellationToken)
    {
        var accounts = new List<AccountRecord>();

        // Walks the link table in batches of ascending record ids until a batch comes back empty.
        ushort startRecordId = 0;
        while (true)
        {
            var links = await _storage.EnumerateAsync(StorageIdTableId, startRecordId, cancellationToken);
            _logger.LogInformation("PasswordManager enumerate: table {TableId} (StorageIdLink) from recordId {StartRecordId} returned {Count} link(s).", StorageIdTableId, startRecordId, links.Count);
            if (links.Count == 0)
                break;

            // Starting at startRecordId means the next start is always greater than the current
            // one, so the loop keeps moving.
            ushort maxRecordId = startRecordId;
            foreach (var link in links)
            {
                // For example, a batch holding ids 1 to 40 makes the next batch start at 41.
                maxRecordId = Math.Max(maxRecordId, link.RecordId);

                var data = await _storage.ReadIfExistsAsync(AccountDataTableId, link.RecordId, cancellationToken);
                _logger.LogInformation("PasswordManager enumerate: link recordId={RecordId} storageId={StorageId} accountData(table {AccountTable})={AccountDataState}", link.RecordId, Convert.ToHexString(link.Value), AccountDataTableId, data is null ? "absent" : $"{data.Length} bytes");
                // A link whose AccountData row is missing is skipped and does not stop the walk.
                if (data is null)
                {
                    _logger.LogWarning("No AccountData found for record {RecordId}; skipping.", link.RecordId);
                    continue;
                }

                if (!PasswordManagerAccountCodec.TryDecode(
                        data,
                        link.RecordId,
                        link.Value,
                        out AccountRecord? record))
                {
                    _logger.LogWarning("Failed to parse password manager account payload for record {RecordId} in table {TableId}.", link.RecordId, AccountDataTableId);
                    continue;
                }

                accounts.Add(record);
            }

            // Stops here because 65535 + 1 would wrap to 0 and restart the walk.
            if (maxRecordId == ushort.MaxValue)
                break;

            startRecordId = (ushort)(maxRecordId + 1);
        }

        return accounts;
    }

    private async Task<ushort> RequireRecordIdCoreAsync(byte[] storageId, CancellationToken cancellationToken)
    {
        return await ResolveRecordIdCoreAsync(storageId, cancellationToken)
            ?? throw new InvalidOperationException("No account has the given storage id.");
    }

    // Caller must hold _cacheGate.
    private async Task<ushort?> ResolveRecordIdCoreAsync(byte[] storageId, CancellationToken cancellationToken)
    {
        // Null or empty ids throw ArgumentException rather than matching nothing.
        if (storageId is null || storageId.Length == 0)
            throw new ArgumentException("StorageId must not be empty.", nameof(storageId));

        var accounts = await GetAccountsAsync(cancellationToken);
        // Ids are compared by content, and with duplicate ids the first match in enumeration order
        // wins.
        return accounts.FirstOrDefault(a => StorageIdEquals(a.StorageId, storageId))?.RecordId;
    }

    private static bool StorageIdEquals(byte[] left, byte[] right) => left.AsSpan().SequenceEqual(right);

    /// <summary>
    /// A random GUID as 16 bytes, used when a request creates a new account.
    /// </summary>
    private static byte[] CreateStorageId() => Guid.NewGuid().ToByteArray();
}
