using SolriRio.Common.HwVault;
using ZALNELIO.SDK.Client.Connection.Dongle;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using ZALNELIO.SDK.Client.Management;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault
{
    /// <summary>
    /// The dongle peer the service is told about as a vault.
    /// </summary>
    internal sealed record DongleTrackedVault(string VaultId, DongleAddress Address, string Name);

    /// <summary>
    /// The dongle's view of its paired vault, with events for status and tracked-peer changes.
    /// </summary>
    internal interface IDongleVaultStatus
    {
        void Start();

        void Stop();

        /// <summary>
        /// Raised when <see cref="Current"/> changes.
        /// </summary>
        event EventHandler<HwVaultStatus>? StatusChanged;

        /// <summary>
        /// Raised when <see cref="Tracked"/> changes.
        /// </summary>
        event EventHandler? Changed;

        /// <summary>
        /// The vault the dongle's peer is paired to, or <c>null</c>.
        /// </summary>
        DongleTrackedVault? Tracked { get; }

        /// <summary>
        /// The vault status the service holds for the tracked dongle peer.
        /// </summary>
        HwVaultStatus Current { get; }

        /// <summary>
        /// Re-asks the dongle about its current peer, which is how the service
        /// learns about a pairing it did not perform itself.
        /// </summary>
        Task RefreshAsync(CancellationToken cancellationToken);

        /// <summary>
        /// A null request presumably connects to the tracked vault, as the supervisor does not pass
        /// one.
        /// </summary>
        Task<ConnectResult> ConnectAsync(ManualConnectRequest? request, CancellationToken cancellationToken);

        Task DisconnectAsync(CancellationToken cancellationToken);
    }
}
