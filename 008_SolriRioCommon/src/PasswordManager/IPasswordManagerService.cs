using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.PasswordManager.Storage;

namespace SolriRio.Common.PasswordManager;

// Storage-agnostic account vault operations.
public interface IPasswordManagerService
{
    // Loads all account records from the configured store.
    Task<IReadOnlyList<AccountRecord>> LoadAccountsAsync(CancellationToken cancellationToken);

    void InvalidateCache();

    // Add and update share this path.
    Task<AccountRecord> SaveOrUpdateAccountAsync(SaveAccountRequest request, CancellationToken cancellationToken);

    // Sets or rotates one account password. storageId mirrors AccountRecord.StorageId.
    Task SetPasswordAsync(byte[] storageId, byte[] password, CancellationToken cancellationToken);

    /// <summary>
    /// Keyed by the same storageId as SetPasswordAsync and GetPasswordAsync.
    /// </summary>
    Task DeleteAccountAsync(byte[] storageId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns bytes rather than a string, so the caller can zero the array after use.
    /// </summary>
    Task<byte[]?> GetPasswordAsync(byte[] storageId, CancellationToken cancellationToken);

    Task<string?> GetOtpAsync(byte[] storageId, CancellationToken cancellationToken);
}
