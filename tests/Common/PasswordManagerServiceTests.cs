/*
 * Runs PasswordManagerService against an in-memory IAccountStorage whose change counter moves on
 * every write and delete. Its enumeration hands out records two at a time, so the service must
 * page through them. One test saves, merges, reads and deletes accounts. The other counts full
 * enumerations to show that the account list stays cached while the counter stands, and that a
 * read during which the counter moved is repeated.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SolriRio.Common.PasswordManager;
using SolriRio.Common.PasswordManager.Storage;

namespace Security.Tests.Common;

public class PasswordManagerServiceTests
{
    /// <summary>Storage tables in memory; every write or delete moves the change counter on.</summary>
    private sealed class MemoryStorage : IAccountStorage
    {
        /// <summary>
        /// Keyed by table and record id; each value is the stored bytes.
        /// </summary>
        public readonly Dictionary<(byte Table, ushort Record), byte[]> Records = new();
        public ulong Counter;
        /// <summary>
        /// Counts only enumerations starting at record 0, which are full reads rather than later
        /// pages.
        /// </summary>
        public int Enumerations;
        public Action? DuringEnumerate;

        public Task<ushort> WriteAsync(byte tableId, ushort recordId, byte[] data, CancellationToken ct)
        {
            // Record id 0 asks for a new record: it gets the table's highest id plus one. For
            // example, with ids 1 and 2 it gets 3; an empty table gives 1.
            if (recordId == 0)
                recordId = (ushort)(Records.Keys.Where(k => k.Table == tableId).Select(k => (int)k.Record).DefaultIfEmpty(0).Max() + 1);
            Records[(tableId, recordId)] = data;
            Counter++;
            return Task.FromResult(recordId);
        }

        public Task<byte[]?> ReadIfExistsAsync(byte tableId, ushort recordId, CancellationToken ct)
            => Task.FromResult(Records.TryGetValue((tableId, recordId), out var v) ? v : null);

        public Task<bool> DeleteAsync(byte tableId, ushort recordId, CancellationToken ct)
        {
            // The counter moves even when nothing was removed.
            Counter++;
            return Task.FromResult(Records.Remove((tableId, recordId)));
        }

        public Task<IReadOnlyList<AccountStorageRecord>> EnumerateAsync(byte tableId, ushort startRecordId, CancellationToken ct)
        {
            // DuringEnumerate runs at the start of a full read, so a test can change the counter
            // in the middle of one.
            if (startRecordId == 0) { Enumerations++; DuringEnumerate?.Invoke(); }
            // Returns at most two records from startRecordId on, in id order; a list of three
            // needs more than one call.
            IReadOnlyList<AccountStorageRecord> page = Records
                .Where(r => r.Key.Table == tableId && r.Key.Record >= startRecordId)
                .OrderBy(r => r.Key.Record).Take(2)
                .Select(r => new AccountStorageRecord(r.Key.Record, r.Value)).ToList();
            return Task.FromResult(page);
        }

        public Task<string?> GetOtpAsync(byte otpTableId, ushort recordId, CancellationToken ct)
            => Task.FromResult(Records.ContainsKey((otpTableId, recordId)) ? "123456" : null);

        public Task<ulong?> TryGetStorageCounterAsync(CancellationToken ct) => Task.FromResult<ulong?>(Counter);
    }

    private static PasswordManagerService Create(MemoryStorage storage)
        => new(storage, TimeProvider.System, NullLogger<PasswordManagerService>.Instance);

    [Fact]
    public async Task Accounts_are_saved_merged_on_update_read_back_and_deleted()
    {
        var storage = new MemoryStorage();
        var service = Create(storage);

        var saved = await service.SaveOrUpdateAccountAsync(new SaveAccountRequest
        {
            Name = " Mail ", Login = "ann", Urls = "mail.example.com", LoginType = LoginType.ActiveDirectory,
            Password = "secret"u8.ToArray(), OtpSecret = OtpSecretBase32.Decode("JBFHX9CSUMMI2IFV"),
        }, default);
        await service.SaveOrUpdateAccountAsync(new SaveAccountRequest { Name = "Other", Login = "bob" }, default);
        // Three accounts, so a full read spans two pages.
        await service.SaveOrUpdateAccountAsync(new SaveAccountRequest { Name = "Third" }, default);

        // The update leaves the fields it doesn't name as they were, but the login is always written.
        await service.SaveOrUpdateAccountAsync(new SaveAccountRequest { StorageId = saved.StorageId, Name = "Mail 2" }, default);

        var accounts = await service.LoadAccountsAsync(default);
        Assert.Equal(new[] { "Mail 2", "Other", "Third" }, accounts.Select(a => a.Name));
        var mail = accounts[0];
        Assert.Null(mail.Login);
        Assert.Equal("mail.example.com", mail.Urls);
        Assert.Equal(LoginType.ActiveDirectory, mail.LoginType);
        // Only the account saved with an ActiveDirectory login type reads as an unlock account
        // here.
        Assert.True(mail.IsUnlockAccount);
        Assert.False(accounts[1].IsUnlockAccount);
        Assert.Equal("secret"u8.ToArray(), await service.GetPasswordAsync(saved.StorageId, default));
        Assert.Equal("123456", await service.GetOtpAsync(saved.StorageId, default));

        await service.DeleteAccountAsync(saved.StorageId, default);
        Assert.Equal(new[] { "Other", "Third" }, (await service.LoadAccountsAsync(default)).Select(a => a.Name));
        // Deletion removes the stored record, not only the listed account.
        Assert.DoesNotContain(storage.Records.Keys, k => k.Record == saved.RecordId);
        // A deleted storage id no longer resolves to a password.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetPasswordAsync(saved.StorageId, default));
    }

    [Fact]
    public async Task The_cache_holds_while_the_counter_stands_and_a_read_that_saw_a_change_is_repeated()
    {
        var storage = new MemoryStorage();
        var service = Create(storage);
        await service.SaveOrUpdateAccountAsync(new SaveAccountRequest { Name = "A" }, default);
        // Reset so only the loads below are counted.
        storage.Enumerations = 0;

        await service.LoadAccountsAsync(default);
        await service.LoadAccountsAsync(default);
        // The second load is served from cache because the counter did not move.
        Assert.Equal(1, storage.Enumerations);

        // A change outside the service moves the counter: the next load reads again.
        storage.Counter += 5;
        await service.LoadAccountsAsync(default);
        Assert.Equal(2, storage.Enumerations);

        // A change during every read: three reads, then the last one is returned uncached.
        storage.Counter++;
        storage.DuringEnumerate = () => storage.Counter++;
        var accounts = await service.LoadAccountsAsync(default);
        Assert.Equal(5, storage.Enumerations);
        Assert.Single(accounts);
        storage.DuringEnumerate = null;
        await service.LoadAccountsAsync(default);
        // The previous result was not cached, so this load reads again even though nothing
        // changed.
        Assert.Equal(6, storage.Enumerations);
    }
}
