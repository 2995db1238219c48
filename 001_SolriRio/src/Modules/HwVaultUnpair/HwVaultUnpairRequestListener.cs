/*
 * Carries out Windows Bluetooth unpair requests sent by the service and reports each outcome back.
 * InitializeAsync must run first: it subscribes on the server and locally to two request kinds,
 * one keyed by Windows device id and one by Bluetooth address. Each handler asks
 * IWindowsDevicePairing to unpair and reduces the result to a bool. Unpaired and AlreadyUnpaired
 * count as true, while any other status, a null status or an exception counts as false. It then
 * publishes a result message that echoes the request's key, so the service can match the reply to
 * its request.
 */
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using Windows.Devices.Enumeration;

namespace SolriRio.Modules.HwVaultUnpair
{
    /// <summary>
    /// Listener for this process: removes the paired <b>Windows-level</b> Bluetooth pairing of HwVaults when the
    /// service asks.
    /// </summary>
    public sealed class HwVaultUnpairRequestListener : IHwVaultUnpairRequestListener
    {
        private readonly IPubSubPipeClient _pubSubPipeClient;
        private readonly IWindowsDevicePairing _pairing;
        private readonly ILogger<HwVaultUnpairRequestListener> _logger;

        public HwVaultUnpairRequestListener(
            IPubSubPipeClient pubSubPipeClient,
            IWindowsDevicePairing pairing,
            ILogger<HwVaultUnpairRequestListener> logger)
        {
            ArgumentNullException.ThrowIfNull(pubSubPipeClient);
            ArgumentNullException.ThrowIfNull(pairing);
            ArgumentNullException.ThrowIfNull(logger);

            _pubSubPipeClient = pubSubPipeClient;
            _pairing = pairing;
            _logger = logger;
        }

        public async Task InitializeAsync()
        {
            // Each message type is registered on the server before the local handler is added. The
            // safe async handler wrapper routes handler exceptions to the logger.
            await _pubSubPipeClient.TrySubscribeOnServer<HwVaultRemoveWindowsPairingMessage>();
            _pubSubPipeClient.MetaPubSub.Subscribe<HwVaultRemoveWindowsPairingMessage>(
                MetaPubSubUtils.GetSafeAsyncHandler<HwVaultRemoveWindowsPairingMessage>(OnRemoveWindowsPairingAsync, _logger));

            await _pubSubPipeClient.TrySubscribeOnServer<HwVaultRemoveWindowsPairingByAddressMessage>();
            _pubSubPipeClient.MetaPubSub.Subscribe<HwVaultRemoveWindowsPairingByAddressMessage>(
                MetaPubSubUtils.GetSafeAsyncHandler<HwVaultRemoveWindowsPairingByAddressMessage>(OnRemoveWindowsPairingByAddressAsync, _logger));
        }

        /// <summary>
        /// The reply copies the request's BluetoothAddress, because the address is the only key the
        /// service can match the result by.
        /// </summary>
        public async Task OnRemoveWindowsPairingByAddressAsync(HwVaultRemoveWindowsPairingByAddressMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);

            // TryRemovePairingByAddressAsync catches every exception, so a reply is attempted even
            // when unpairing throws.
            var removed = await TryRemovePairingByAddressAsync(message);

            await MetaPubSubUtils.SafePublishOnServer(_pubSubPipeClient,
                new HwVaultRemoveWindowsPairingByAddressResultMessage
                {
                    BluetoothAddress = message.BluetoothAddress,
                    Removed = removed
                },
                _logger);
        }

        private async Task<bool> TryRemovePairingByAddressAsync(HwVaultRemoveWindowsPairingByAddressMessage message)
        {
            try
            {
                // AlreadyUnpaired counts as success because the aim is that no pairing remains.
                // X12 logs the address as twelve hex digits.
                var status = await _pairing.UnpairByAddressAsync(message.BluetoothAddress);
                if (status is DeviceUnpairingResultStatus.Unpaired or DeviceUnpairingResultStatus.AlreadyUnpaired)
                {
                    _logger.LogInformation(
                        "HwVaultUnpairRequestListener: no Windows pairing remains for {HwVault} at {Address:X12} ({Status}).",
                        message.VaultId, message.BluetoothAddress, status);
                    return true;
                }

                _logger.LogWarning(
                    "HwVaultUnpairRequestListener: Windows refused to unpair {HwVault} at {Address:X12} with status {Status}.",
                    message.VaultId, message.BluetoothAddress, status);
                // Any other WinRT status, such as a failure or denial, is reported as not removed.
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "HwVaultUnpairRequestListener: removing the Windows pairing for {HwVault} at {Address:X12} threw.",
                    message.VaultId, message.BluetoothAddress);
                return false;
            }
        }

        public async Task OnRemoveWindowsPairingAsync(HwVaultRemoveWindowsPairingMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);

            // As with the address path, failures become false and the result is still published.
            var removed = await TryRemovePairingAsync(message);

            await MetaPubSubUtils.SafePublishOnServer(_pubSubPipeClient,
                new HwVaultRemoveWindowsPairingResultMessage
                {
                    WindowsDeviceId = message.WindowsDeviceId,
                    Removed = removed
                },
                _logger);
        }

        private async Task<bool> TryRemovePairingAsync(HwVaultRemoveWindowsPairingMessage message)
        {
            try
            {
                var status = await _pairing.UnpairAsync(message.WindowsDeviceId);
                // The WinRT implementation returns null when device information or its pairing
                // object cannot be resolved. This is reported as not removed rather than as
                // already unpaired.
                if (status is null)
                {
                    _logger.LogWarning(
                        "HwVaultUnpairRequestListener: could not resolve device information for {HwVault}; Windows pairing left as-is.",
                        message.VaultId);
                    return false;
                }

                // Same success rule as the address path: the pairing is gone, whether it was
                // removed now or earlier.
                if (status is DeviceUnpairingResultStatus.Unpaired or DeviceUnpairingResultStatus.AlreadyUnpaired)
                {
                    _logger.LogInformation(
                        "HwVaultUnpairRequestListener: removed the Windows pairing for {HwVault} ({Status}).",
                        message.VaultId, status);
                    return true;
                }

                _logger.LogWarning(
                    "HwVaultUnpairRequestListener: Windows refused to unpair {HwVault} with status {Status}.",
                    message.VaultId, status);
                return false;
            }
            catch (Exception ex)
            {
                // Catches every exception, including cancellation, so the caller always gets a
                // bool.
                _logger.LogWarning(ex,
                    "HwVaultUnpairRequestListener: removing the Windows pairing for {HwVault} threw.",
                    message.VaultId);
                return false;
            }
        }
    }
}
