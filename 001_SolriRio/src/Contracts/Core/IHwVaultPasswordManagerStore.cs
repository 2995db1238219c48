using SolriRio.Common.PasswordManager;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Contracts.Services;

namespace SolriRio.Contracts.Core;

/// <summary>
/// The password-manager store kept on the hardware vault. A call that needs the vault's PIN
/// session throws HwVaultAuthenticationRequiredException.
/// </summary>
public interface IHwVaultPasswordManagerStore
{
    Task<HwVaultStoreAvailability> GetVaultAvailabilityAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<AccountRecord>> LoadAccountsAsync(CancellationToken cancellationToken);

    Task<AccountRecord> SaveOrUpdateAccountAsync(SaveAccountRequest request, CancellationToken cancellationToken);

    Task SetPasswordAsync(byte[] storageId, byte[] password, CancellationToken cancellationToken);

    Task DeleteAccountAsync(byte[] storageId, CancellationToken cancellationToken);

    /// <summary>Null when the account has no stored password.</summary>
    Task<byte[]?> GetPasswordAsync(byte[] storageId, CancellationToken cancellationToken);

    /// <summary>The current one-time code; null when the account has no OTP secret.</summary>
    Task<string?> GetOtpAsync(byte[] storageId, CancellationToken cancellationToken);
}
