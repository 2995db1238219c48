/*
 * Removes a vault's Windows pairing and returns a boolean; the Windows id may be null.
 */
namespace ZALNELIO.SDK.Client.Adapters;

public interface IWindowsPairingRemover
{
    Task<bool> RemoveAsync(string? windowsDeviceId, string vaultId, CancellationToken cancellationToken = default);
}
