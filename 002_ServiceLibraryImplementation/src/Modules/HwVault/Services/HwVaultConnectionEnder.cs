/*
 * Ends a vault connection in a fixed order. It first shows the user a localized warning titled for
 * that device. It then adds the id to the advertisement ignore list. Last, it releases the device
 * through the manager.
 */
using SolriRio.Common.Enums;
using SolriRio.Common.Localize;
using ZALNELIO.SDK.Client.Management;
using ServiceLibrary.Implementation.Modules.ClientUi;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// Ends an HWVault connection, showing the user why and ignoring the device.
/// </summary>
internal sealed class HwVaultConnectionEnder : IHwVaultConnectionEnder
{
    private readonly IHwVaultManager _hwVaultManager;
    private readonly AdvertisementIgnoreList _ignoreList;
    private readonly IClientUiProxyManager _clientUi;

    public HwVaultConnectionEnder(
        IHwVaultManager hwVaultManager,
        AdvertisementIgnoreList ignoreList,
        IClientUiProxyManager clientUi)
    {
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        _ignoreList = ignoreList ?? throw new ArgumentNullException(nameof(ignoreList));
        _clientUi = clientUi ?? throw new ArgumentNullException(nameof(clientUi));
    }

    /// <summary>
    /// Both arguments must be non-empty. messageKey is a translation key looked up in
    /// TranslationSource, not display text.
    /// </summary>
    public async Task EndAsync(string hwVaultId, string messageKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(hwVaultId);
        ArgumentException.ThrowIfNullOrEmpty(messageKey);

        await _clientUi.ReportFailureAsync(
            TranslationSource.Instance[messageKey],
            NotificationsTypes.Warning,
            _hwVaultManager.GetToastTitle(hwVaultId));
        // The ignore-list entry is added before ReleaseAsync, so it is already in place when the
        // device is released.
        _ignoreList.Ignore(hwVaultId);

        await _hwVaultManager.ReleaseAsync(hwVaultId, true);
    }
}
