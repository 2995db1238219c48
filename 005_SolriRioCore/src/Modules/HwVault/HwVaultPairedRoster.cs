using SolriRio.Common.PubSubMessages.HwVault;
using Microsoft.Extensions.Logging;

namespace SolriRio.Core.Modules.HwVault;

/// <summary>
/// Paired roster: every vault snapshot held by the registry, whatever its connection state.
/// </summary>
public sealed class HwVaultPairedRoster : HwVaultRegistryProjection, IHwVaultPairedRoster, IHwVaultDisplayCatalog
{
    public HwVaultPairedRoster(IHwVaultRegistry registry, ILogger<HwVaultPairedRoster> logger)
        : base(registry, logger)
    {
    }

    /// <summary>
    /// Every snapshot entry qualifies, so this roster also holds disconnected vaults.
    /// </summary>
    protected override bool IsEligible(HwVaultDeviceDto device) => true;
}
