/*
 * Syncs the primary vault with the server and returns the IPC sync result.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Modules.HwVaultServerSync;

public interface IHwVaultServerSyncFlow
{
    Task<HwVaultIpcServerSyncResultDto> SyncPrimaryVaultAsync(
        CancellationToken cancellationToken = default);
}
