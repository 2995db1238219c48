using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolriRio.Common.PasswordManager;

// Vault storage transport.
public interface IAccountStorage
{
    /// <summary>
    /// Record ids are 16-bit: 0–65535, at most 65,536 records per table.
    /// </summary>
    Task<ushort> WriteAsync(byte tableId, ushort recordId, byte[] data, CancellationToken cancellationToken);

    // Returns null when the record is absent.
    Task<byte[]?> ReadIfExistsAsync(byte tableId, ushort recordId, CancellationToken cancellationToken);

    /// <summary>
    /// tableId is a raw byte, not StorageTable, so any table number from 0 to 255 can be addressed.
    /// </summary>
    Task<bool> DeleteAsync(byte tableId, ushort recordId, CancellationToken cancellationToken);

    // Table-wide read starting from startRecordId.
    Task<IReadOnlyList<AccountStorageRecord>> EnumerateAsync(byte tableId, ushort startRecordId, CancellationToken cancellationToken);

    Task<string?> GetOtpAsync(byte otpTableId, ushort recordId, CancellationToken cancellationToken);

    // Null means the vault cannot report the storage counter.
    Task<ulong?> TryGetStorageCounterAsync(CancellationToken cancellationToken);
}
