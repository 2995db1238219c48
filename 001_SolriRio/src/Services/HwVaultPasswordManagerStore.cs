using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using SolriRio.Common.HwVault;
using SolriRio.Common.PasswordManager;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Contracts.Core;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.HwVault;

namespace SolriRio.Services;

/// <summary>
/// The password manager on the primary eligible vault (the vault re-authentication prompts for):
/// 008's <see cref="PasswordManagerService"/> over the vault's storage RPCs, one per vault so each
/// keeps its own account cache.
/// </summary>
public sealed class HwVaultPasswordManagerStore : IHwVaultPasswordManagerStore
{
    private readonly IHwVaultSessionAccessor _sessionAccessor;
    private readonly IServiceHwVaultsManager _vaults;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ConcurrentDictionary<string, IPasswordManagerService> _managers = new(StringComparer.OrdinalIgnoreCase);

    public HwVaultPasswordManagerStore(
        IHwVaultSessionAccessor sessionAccessor,
        IServiceHwVaultsManager vaults,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory)
    {
        _sessionAccessor = sessionAccessor ?? throw new ArgumentNullException(nameof(sessionAccessor));
        _vaults = vaults ?? throw new ArgumentNullException(nameof(vaults));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    /// <summary>
    /// A vault the service refused, or one missing from the catalog, counts as no vault; any state
    /// short of an authenticated PIN session needs authentication first.
    /// </summary>
    public Task<HwVaultStoreAvailability> GetVaultAvailabilityAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!_sessionAccessor.TryGetClientForPrimaryEligibleVault(out _, out string? vaultId))
            return Task.FromResult(HwVaultStoreAvailability.NoVault);

        var device = _vaults.Devices.FirstOrDefault(d =>
            string.Equals(d.DeviceId, vaultId, StringComparison.OrdinalIgnoreCase));

        if (device is null || device.IsStatusRejected)
            return Task.FromResult(HwVaultStoreAvailability.NoVault);

        return Task.FromResult(device.AuthState == HwVaultAuthStateDto.Authenticated
            ? HwVaultStoreAvailability.Available
            : HwVaultStoreAvailability.AuthenticationRequired);
    }

    public Task<IReadOnlyList<AccountRecord>> LoadAccountsAsync(CancellationToken cancellationToken)
        => Current().LoadAccountsAsync(cancellationToken);

    public Task<AccountRecord> SaveOrUpdateAccountAsync(SaveAccountRequest request, CancellationToken cancellationToken)
        => Current().SaveOrUpdateAccountAsync(request, cancellationToken);

    public Task SetPasswordAsync(byte[] storageId, byte[] password, CancellationToken cancellationToken)
        => Current().SetPasswordAsync(storageId, password, cancellationToken);

    public Task DeleteAccountAsync(byte[] storageId, CancellationToken cancellationToken)
        => Current().DeleteAccountAsync(storageId, cancellationToken);

    public Task<byte[]?> GetPasswordAsync(byte[] storageId, CancellationToken cancellationToken)
        => Current().GetPasswordAsync(storageId, cancellationToken);

    public Task<string?> GetOtpAsync(byte[] storageId, CancellationToken cancellationToken)
        => Current().GetOtpAsync(storageId, cancellationToken);

    /// <summary>
    /// The password manager of the vault serving now; with no vault connected the call fails as
    /// offline.
    /// </summary>
    private IPasswordManagerService Current()
    {
        if (!_sessionAccessor.TryGetClientForPrimaryEligibleVault(out var client, out string? vaultId))
            throw new HwVaultStorageException("password manager", HwVaultIpcErrorCode.HwVaultOffline);

        return _managers.GetOrAdd(vaultId, _ => new PasswordManagerService(
            new HwVaultSessionAccountStorage(client), _timeProvider, _loggerFactory.CreateLogger<PasswordManagerService>()));
    }
}
