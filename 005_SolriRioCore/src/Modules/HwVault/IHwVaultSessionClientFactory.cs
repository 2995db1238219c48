using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using SolriRio.Common.PubSubMessages.HwVault;

namespace SolriRio.Core.Modules.HwVault
{
    /// <summary>
    /// Keeps one <see cref="IHwVaultSessionClient"/> per published HW Vault device.
    /// </summary>
    public interface IHwVaultSessionClientFactory
    {
        /// <summary>
        /// Pass the full published device list each time, not just the devices that changed.
        /// </summary>
        void EnsureClientsForSnapshot(IReadOnlyList<HwVaultDeviceDto> devices);

        /// <summary>
        /// client is guaranteed non-null only when this returns true.
        /// </summary>
        bool TryGetClient(string hwVaultId, [NotNullWhen(true)] out IHwVaultSessionClient client);
    }
}
