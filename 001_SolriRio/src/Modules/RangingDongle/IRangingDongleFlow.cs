/*
 * Dongle operations: adding a device, removing a paired device, and using an armed or a known
 * paired vault. RemovePairAsync and UseArmedVaultAsync report success as a bool.
 */
using SolriRio.Common.PubSubMessages.HwVault;

namespace SolriRio.Modules.RangingDongle;

internal interface IRangingDongleFlow
{
    Task AddDeviceAsync();
    Task<bool> RemovePairAsync(HwVaultDeviceDto device);
    Task<bool> UseArmedVaultAsync();
    Task UseKnownPairedVaultAsync();
}
