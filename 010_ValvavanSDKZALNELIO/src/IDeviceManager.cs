/*
 * Describes the top-level device manager, which lists paired devices and connected device ids. It
 * connects all known devices or one by device information id, disconnects by that id, and hands
 * out the connected session for an id. Events report connections, disconnections before and after
 * they complete, advertisements and changes to the paired list. Start and Stop control its running
 * state, and the manager is disposable.
 */
using System.Collections.Generic;
using Valvavan.SDK.ZALNELIO.Session;

namespace Valvavan.SDK.ZALNELIO
{
    public interface IDeviceManager : IDisposable
    {
        IReadOnlyList<PairedDeviceInfo> PairedDevices { get; }

        IReadOnlyList<string> ConnectedDeviceIds { get; }

        event EventHandler<DeviceSessionConnectedEventArgs>? ClientConnected;

        event EventHandler<HwVaultRssiEventArgs>? AdvertisementReceived;

        event EventHandler<DeviceSessionDisconnectingEventArgs>? ClientDisconnecting;

        event EventHandler<DeviceSessionDisconnectedEventArgs>? ClientDisconnected;

        event EventHandler? PairedDevicesChanged;

        void Start();

        void Stop();

        Task<IReadOnlyList<BleKeyConnectAttemptResult>> ConnectKnownDevicesAsync(
            ExplicitUserConnectRequest request,
            CancellationToken cancellationToken = default);

        Task<BleKeyConnectAttemptResult> ConnectAsync(
            string deviceInformationId,
            ExplicitUserConnectRequest? request = null,
            CancellationToken cancellationToken = default);

        Task<bool> DisconnectAsync(
            string deviceInformationId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns null when no connected session matches the id.
        /// </summary>
        IDeviceSession? TryGetConnectedSession(string deviceInformationId);
    }
}
