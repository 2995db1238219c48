/*
 * Cleans up a vault after a wipe by unpairing it from the vault manager. If its Windows device id
 * parses to a dongle address, the Windows pairing for that address is also removed, and both
 * removals run at once. Each removal catches and logs its own exception and reports false.
 * UnpairAsync therefore returns true only when every attempted removal succeeded.
 */
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using ZALNELIO.SDK.Client.Management;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

internal sealed class HwVaultPostWipeUnpairer : IHwVaultPostWipeUnpairer
{
    private readonly IHwVaultManager _hwVaultManager;
    private readonly IWindowsPairingByAddressRemover _pairingByAddressRemover;
    private readonly ILogger<HwVaultPostWipeUnpairer> _logger;

    public HwVaultPostWipeUnpairer(
        IHwVaultManager hwVaultManager,
        IWindowsPairingByAddressRemover pairingByAddressRemover,
        ILogger<HwVaultPostWipeUnpairer> logger)
    {
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        _pairingByAddressRemover = pairingByAddressRemover ?? throw new ArgumentNullException(nameof(pairingByAddressRemover));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<bool> UnpairAsync(string windowsDeviceId)
    {
        // The manager unpair is started before parsing, so it runs alongside the Windows pairing
        // removal.
        var managerTask = UnpairFromManagerAsync(windowsDeviceId);

        // With no parseable address, only the manager result decides the return value.
        if (DongleVaultId.TryParseAddress(windowsDeviceId) is not { } address)
        {
            return await managerTask.ConfigureAwait(false);
        }

        // WhenAll keeps argument order, so results[0] is the manager and results[1] is the Windows
        // removal. A true and a false combine to false.
        var results = await Task.WhenAll(managerTask, RemoveWindowsPairingAsync(address.Value, windowsDeviceId)).ConfigureAwait(false);
        return results[0] && results[1];
    }

    private async Task<bool> UnpairFromManagerAsync(string windowsDeviceId)
    {
        try
        {
            // No caller token is accepted, so this unpair cannot be cancelled.
            return await _hwVaultManager.UnpairAsync(windowsDeviceId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HwVault unpair after wipe failed for {VaultId}", windowsDeviceId);
            return false;
        }
    }

    private async Task<bool> RemoveWindowsPairingAsync(ulong address, string windowsDeviceId)
    {
        try
        {
            // GetVaultId is called inside the try, so a failure there is also logged and reported
            // as false.
            return await _pairingByAddressRemover
                .RemoveAsync(address, _hwVaultManager.GetVaultId(windowsDeviceId), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HwVault removal of the Windows pairing after a dongle wipe failed for {VaultId}", windowsDeviceId);
            return false;
        }
    }
}
