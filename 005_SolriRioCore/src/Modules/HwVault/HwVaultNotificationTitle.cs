using SolriRio.Common.PubSubMessages.HwVault;

namespace SolriRio.Core.Modules.HwVault
{
    /// <summary>
    /// Provides device-branded notification titles for hardware vaults,
    /// falling back to "Valvavan Key" when no vault can be resolved.
    /// </summary>
    public sealed class HwVaultNotificationTitle : IHwVaultNotificationTitle
    {
        /// <summary>
        /// Looked up by Windows device id to get the device name for the title.
        /// </summary>
        private readonly IHwVaultRegistry _registry;
        private readonly IHwVaultSessionAccessor _sessions;

        public HwVaultNotificationTitle(IHwVaultRegistry registry, IHwVaultSessionAccessor sessions)
        {
            _registry = registry ?? throw new System.ArgumentNullException(nameof(registry));
            _sessions = sessions ?? throw new System.ArgumentNullException(nameof(sessions));
        }

        /// <summary>
        /// Returns the vault-branded notification title for the supplied vault,
        /// or "Valvavan Key" when the id is null or unknown to the registry.
        /// </summary>
        public string ForVault(string windowsDeviceId)
        {
            // The null check comes first so a null id never reaches the registry lookup; null and
            // unknown ids both yield the default label.
            if (windowsDeviceId == null || !_registry.TryGet(windowsDeviceId, out var device))
                return "Valvavan Key";

            return HwVaultToastTitle.From(device.DeviceName);
        }

        /// <summary>
        /// Returns the vault-branded notification title for the current primary
        /// eligible vault, or "Valvavan Key" when none is available.
        /// </summary>
        public string ForPrimaryVault()
        {
            // Only the vault id is used here; the client returned alongside it is discarded.
            if (!_sessions.TryGetClientForPrimaryEligibleVault(out _, out var id))
                return "Valvavan Key";
            // Routed through ForVault so a primary vault missing from the registry still falls
            // back to the default label.
            return ForVault(id);
        }
    }
}
