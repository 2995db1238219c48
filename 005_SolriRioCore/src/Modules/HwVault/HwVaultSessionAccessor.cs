/*
 * Gives callers a session client either for a named vault or for a primary vault chosen from the
 * service manager's connected devices. Both paths only read the factory's cache; no client is
 * created here.
 */
using System.Diagnostics.CodeAnalysis;
using SolriRio.Common.PubSubMessages.HwVault;

namespace SolriRio.Core.Modules.HwVault;

/// <summary>
/// Resolves cached clients for post-login window launch decisions.
/// </summary>
public sealed class HwVaultSessionAccessor : IHwVaultSessionAccessor
{
    private readonly IHwVaultSessionClientFactory _factory;
    private readonly IServiceHwVaultsManager _serviceHwVaults;

    public HwVaultSessionAccessor(
        IHwVaultSessionClientFactory factory,
        IServiceHwVaultsManager serviceHwVaults)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _serviceHwVaults = serviceHwVaults ?? throw new ArgumentNullException(nameof(serviceHwVaults));
    }

    public bool TryGetClient(
        string hwVaultId,
        [NotNullWhen(true)] out IHwVaultSessionClient? client)
        => _factory.TryGetClient(hwVaultId, out client);

    /// <summary>
    /// Returns the client for the alphabetically first connected vault that has one.
    /// </summary>
    public bool TryGetClientForPrimaryEligibleVault(
        [NotNullWhen(true)] out IHwVaultSessionClient? client,
        [NotNullWhen(true)] out string? hwVaultId)
    {
        // Candidates are sorted by DeviceName, or by DeviceId when the name is null, ordinally and
        // ignoring case. For example, "Beta", a nameless vault with id "alpha", and "Gamma" are
        // tried with alpha first. A vault with no cached client is skipped and the next one is
        // tried.
        foreach (var candidate in _serviceHwVaults.Devices
                     .Where(d => d.IsConnected)
                     .OrderBy(d => d.DeviceName ?? d.DeviceId, StringComparer.OrdinalIgnoreCase))
        {
            if (_factory.TryGetClient(candidate.DeviceId, out client))
            {
                hwVaultId = candidate.DeviceId;
                return true;
            }
        }

        client = null;
        hwVaultId = null;
        return false;
    }
}
