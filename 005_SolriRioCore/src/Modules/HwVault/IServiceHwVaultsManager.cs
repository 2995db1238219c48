using System.Collections.Generic;
using System.Collections.Specialized;
using SolriRio.Common.PubSubMessages.HwVault;

namespace SolriRio.Core.Modules.HwVault
{
    /// <summary>
    /// Client-side counterpart to Service's <c>IHwVaultManager</c>. Receives authoritative
    /// device snapshots published over <c>HwVaultDevicesChangedMessage</c> and re-exposes
    /// them as a sorted observable collection for view-model bindings.
    /// </summary>
    public interface IServiceHwVaultsManager
    {
        /// <summary>Currently-known HW Vault devices, ordered by <see cref="HwVaultDeviceDto.AddedAt"/>.</summary>
        IEnumerable<HwVaultDeviceDto> Devices { get; }

        /// <summary>
        /// Raises collection-change notifications for Devices, so bindings can follow the
        /// AddedAt-ordered list as new snapshots arrive.
        /// </summary>
        event NotifyCollectionChangedEventHandler DevicesCollectionChanged;
    }
}
