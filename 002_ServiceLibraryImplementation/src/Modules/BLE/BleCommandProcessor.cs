using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.Audit.Messages;
using ServiceLibrary.Implementation.Modules.BLE.Commands;
using ServiceLibrary.Implementation.Modules.BLE.Commands.Incoming;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.RemoteAuth.Messages;
using ServiceLibrary.Implementation.Modules.VscAuth.Messages;
using ServiceLibrary.Implementation.WorkstationSession;
using SolriRio.Common.Utils;
using Valvavan.BLE.Common.Commands;
using Valvavan.BLE.Windows.Peripheral.Interface;

namespace ServiceLibrary.Implementation.Modules.BLE
{
    /// <summary>
    /// Carries out a phone's commands: an unlock goes to the logon screen as a password or a
    /// certificate logon, offline codes to the passwordless module, a lock to the locker. A phone that
    /// asked for an answer gets the command's own code back: with no payload when it worked, else with
    /// the <see cref="BleCommandErrorCodes"/> value as 4 little-endian bytes.
    /// </summary>
    internal sealed class BleCommandProcessor : IBleCommandProcessor
    {
        /// <summary>
        /// Wait for each module's reply: 40 s. A reply that doesn't come in time throws and is
        /// answered as UnknownError.
        /// </summary>
        private const int LogonReplyTimeoutMs = 40000;

        private readonly IMetaPubSub _metaPubSub;
        private readonly ICredentialProviderConnectionMonitor _credentialProvider;
        private readonly IMobileProximityLockMonitor _lockMonitor;
        private readonly WorkstationUnlockedMethodMonitor _unlockedMethod;
        private readonly IWorkstationLocker _workstationLocker;
        private readonly ILogger<BleCommandProcessor> _logger;

        public BleCommandProcessor(IMetaPubSub metaPubSub, ICredentialProviderConnectionMonitor credentialProvider,
            IMobileProximityLockMonitor lockMonitor, WorkstationUnlockedMethodMonitor unlockedMethod,
            IWorkstationLocker workstationLocker, ILogger<BleCommandProcessor> logger)
        {
            _metaPubSub = metaPubSub;
            _credentialProvider = credentialProvider;
            _lockMonitor = lockMonitor;
            _unlockedMethod = unlockedMethod;
            _workstationLocker = workstationLocker;
            _logger = logger;
        }

        public async Task<BleOutgoingCommand?> ProcessCommandAsync(string deviceId, BleIncomingCommand command)
        {
            BleCommandErrorCodes? error;
            try
            {
                // A command code not listed is answered as UnknownError.
                error = (BleCommands)command.CommandCode switch
                {
                    BleCommands.PcUnlockWithPassword => await UnlockWithPasswordAsync(deviceId, new PcUnlockWithPasswordCommand(command)),
                    BleCommands.PcUnlockWithVsc => await UnlockWithVscAsync(deviceId, new PcUnlockWithVscCommand(command)),
                    BleCommands.UpdateOfflineCodes => await UpdateOfflineCodesAsync(new UpdateOfflineCodesCommand(command)),
                    BleCommands.PcLock => await LockAsync(),
                    _ => BleCommandErrorCodes.UnknownError,
                };
            }
            catch (Exception ex)
            {
                // A malformed payload or a module that didn't answer in time.
                _logger.LogWarning(ex, "BLE command {Command} from {DeviceId} failed", command.CommandCode, deviceId);
                error = BleCommandErrorCodes.UnknownError;
            }

            // The command has already been carried out; only the reply is dropped.
            if (!command.IsResponseExpected)
                return null;
            // Null means success: the reply carries only the command code. Otherwise (uint)code
            // gives the 4 payload bytes.
            return error is { } code
                ? new BleOutgoingCommand(command.CommandCode, BitConverter.GetBytes((uint)code), false)
                : new BleOutgoingCommand(command.CommandCode, false);
        }

        private async Task<BleCommandErrorCodes?> UnlockWithPasswordAsync(string deviceId, PcUnlockWithPasswordCommand command)
        {
            // With no credential provider connected, nothing can take the credential. NotReady is
            // returned before any cause is recorded.
            if (!_credentialProvider.IsCredentialProviderConnected)
                return BleCommandErrorCodes.NotReady;
            // The cause is recorded before the logon is requested, so it is in place before the
            // unlock it explains.
            await RecordCauseAsync(WorkstationActionCause.MobileBle(false, command.PhoneName));
            var reply = await _metaPubSub.Process<LogonWithPasswordMessage, LogonWithPasswordMessageReply>(
                new LogonWithPasswordMessage(null!, command.RoutingId, command.Login, command.Password), LogonReplyTimeoutMs);
            return Unlocked(deviceId, reply.Success) ? null : BleCommandErrorCodes.PCUnlockFailure;
        }

        private async Task<BleCommandErrorCodes?> UnlockWithVscAsync(string deviceId, PcUnlockWithVscCommand command)
        {
            if (!_credentialProvider.IsCredentialProviderConnected)
                return BleCommandErrorCodes.NotReady;
            await RecordCauseAsync(WorkstationActionCause.MobileBle(true, null!));
            var reply = await _metaPubSub.Process<LogonWithCertMessage, LogonWithCertMessageReply>(
                new LogonWithCertMessage(null!, command.PhoneId, command.RoutingId, command.Pin, command.Name, command.Domain, false), LogonReplyTimeoutMs);
            // A missing pairing is reported as PasswordlessNotEnrolled, whatever the other fields
            // of the reply say.
            if (reply.PairMissing)
                return BleCommandErrorCodes.PasswordlessNotEnrolled;
            // Only a logon that timed out becomes LogonNotCompleted; every other failure is
            // PCUnlockFailure.
            return Unlocked(deviceId, reply.Success) ? null
                : reply.Outcome == LogonResultWait.TimedOut ? BleCommandErrorCodes.LogonNotCompleted
                : BleCommandErrorCodes.PCUnlockFailure;
        }

        /// <summary>
        /// Unlike the unlocks, this does not check whether a credential provider is connected.
        /// </summary>
        private async Task<BleCommandErrorCodes?> UpdateOfflineCodesAsync(UpdateOfflineCodesCommand command)
        {
            var reply = await _metaPubSub.Process<UpdateOfflineAuthDataByBleMessage, UpdateOfflineAuthDataByBleMessageReply>(
                new UpdateOfflineAuthDataByBleMessage(command.UpdateRequestId, command.MobileDeviceId, command.OfflineId, command.HotpSecret,
                    command.CodeLength, command.MaxCodesCount, command.Pin, command.Username, command.Domain), LogonReplyTimeoutMs);
            return reply.Success ? null : BleCommandErrorCodes.UpdateOfflineCodeFailure;
        }

        private async Task<BleCommandErrorCodes?> LockAsync()
        {
            // The lock counts as done once it is requested. A request that throws becomes
            // UnknownError.
            await _workstationLocker.RequestLockAsync();
            return null;
        }

        /// <summary>
        /// Only a success marks BLE as the unlock method and tells the proximity monitor which
        /// phone unlocked.
        /// </summary>
        private bool Unlocked(string deviceId, bool success)
        {
            if (success)
            {
                _unlockedMethod.SetUnlockedByBle();
                _lockMonitor.NotifyWorkstationUnlocked(deviceId);
            }
            return success;
        }

        private Task RecordCauseAsync(WorkstationActionCause cause)
            => _metaPubSub.SafePublish(new RecordWorkstationActionCauseMessage(cause), _logger);
    }
}
