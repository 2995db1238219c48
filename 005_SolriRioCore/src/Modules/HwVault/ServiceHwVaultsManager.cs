/*
 * Projects the registry down to vaults that are both connected and past the main workflow, and
 * exposes them as this manager's device list.
 */
using SolriRio.Common.PubSubMessages.HwVault;
using Microsoft.Extensions.Logging;

namespace SolriRio.Core.Modules.HwVault;

public sealed class ServiceHwVaultsManager : HwVaultRegistryProjection, IServiceHwVaultsManager
{
    public ServiceHwVaultsManager(IHwVaultRegistry registry, ILogger<ServiceHwVaultsManager> logger)
        : base(registry, logger)
    {
    }

    protected override bool IsEligible(HwVaultDeviceDto device)
        => device.IsConnected && device.IsMainWorkflowFinished;
}
