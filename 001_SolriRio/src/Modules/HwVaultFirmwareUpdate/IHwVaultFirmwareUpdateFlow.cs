/*
 * Updates an HW Vault's firmware from the device, a session client and a firmware id, and yields
 * an update outcome. Cancellation defaults to none.
 */
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Core.Modules.HwVault;

namespace SolriRio.Modules.HwVaultFirmwareUpdate;

internal interface IHwVaultFirmwareUpdateFlow
{
    Task<HwVaultFirmwareUpdateOutcome> UpdateAsync(
        HwVaultDeviceDto device,
        IHwVaultSessionClient client,
        string firmwareId,
        CancellationToken cancellationToken = default);
}
