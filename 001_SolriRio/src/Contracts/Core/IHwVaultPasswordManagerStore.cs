using SolriRio.Contracts.Services;

namespace SolriRio.Contracts.Core;

/// <summary>The password-manager store kept on the hardware vault.</summary>
public interface IHwVaultPasswordManagerStore
{
    Task<HwVaultStoreAvailability> GetVaultAvailabilityAsync(CancellationToken cancellationToken);
}
