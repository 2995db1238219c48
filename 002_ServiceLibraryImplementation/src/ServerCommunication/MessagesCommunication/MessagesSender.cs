/*
 * Relays replies and notices raised inside the service out over the SignalR connection to remote
 * devices. The constructor subscribes one handler per internal message type, each wrapped by
 * MetaPubSubUtils.GetSafeAsyncHandler with the logger, so forwarding starts as soon as an instance
 * exists. Every handler follows one path. It builds a shared message, packs it with
 * TransferDataObjectFactoryMethod using this connection's id as sender, and sends it to a
 * recipient id read from the internal message. Nothing is kept between calls besides the injected
 * connection, hub and logger.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Valvavan.SharedMessages.Logon;
using Valvavan.SharedMessages.Other;
using Valvavan.SharedMessages.VscProvisioning;
using Valvavan.SharedMessages.VscProvisioning.EntraId;
using SolriRio.Common.Localize;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.Audit.Messages;
using ServiceLibrary.Implementation.Modules.RemoteAuth.Messages;
using ServiceLibrary.Implementation.Modules.VscAuth.Messages;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.PubSubMessages;
using ServiceLibrary.Implementation.ServerCommunication.SignalR;
using ServiceLibrary.Implementation.Utils;

namespace ServiceLibrary.Implementation.ServerCommunication.MessagesCommunication
{
    internal class MessagesSender : IMessagesSender
    {
        private readonly ISignalRConnection _connection;
        private readonly IMetaPubSub _metaPubSub;
        private readonly ILogger<MessagesSender> _log;

        public MessagesSender(
            ISignalRConnection connection, 
            IMetaPubSub metaPubSub, 
            ILogger<MessagesSender> logger)
        {
            _connection = connection;
            _metaPubSub = metaPubSub;
            _log = logger;

            // Each subscription pairs one internal message type with the method that forwards it.
            // The eight are independent, so a new outbound message needs a handler and one line
            // here.
            _metaPubSub.Subscribe<UpdateOfflineAuthDataMessageReply>(MetaPubSubUtils.GetSafeAsyncHandler<UpdateOfflineAuthDataMessageReply>(OnUpdateOfflineAuthDataMessageReply, _log));
            _metaPubSub.Subscribe<RenewVscAuthMessageReply>(MetaPubSubUtils.GetSafeAsyncHandler<RenewVscAuthMessageReply>(OnRenewVscAuthMessageReply, _log));
            _metaPubSub.Subscribe<LogonWithCertMessageReply>(MetaPubSubUtils.GetSafeAsyncHandler<LogonWithCertMessageReply>(OnLogonWithCertMessageReply, _log));
            _metaPubSub.Subscribe<LogonWithPasswordMessageReply>(MetaPubSubUtils.GetSafeAsyncHandler<LogonWithPasswordMessageReply>(OnLogonWithPasswordMessageReply, _log));
            _metaPubSub.Subscribe<ProvisioningInProgressMessage>(MetaPubSubUtils.GetSafeAsyncHandler<ProvisioningInProgressMessage>(OnProvisioningInProgressMessage, _log));
            _metaPubSub.Subscribe<SaveVscAuthCredentialsMessage>(MetaPubSubUtils.GetSafeAsyncHandler<SaveVscAuthCredentialsMessage>(OnSavePLAuthCredentialsMessage, _log));
            _metaPubSub.Subscribe<CreateCertificateForEntraIdMessage>(MetaPubSubUtils.GetSafeAsyncHandler<CreateCertificateForEntraIdMessage>(OnCreateCertificateForEntraIdMessage, _log));
            _metaPubSub.Subscribe<VscAuthProvisioningFailedMessage>(MetaPubSubUtils.GetSafeAsyncHandler<VscAuthProvisioningFailedMessage>(OnVscAuthProvisioningFailedMessage, _log));
        }

        private async Task OnSavePLAuthCredentialsMessage(SaveVscAuthCredentialsMessage msg)
        {
            // The connection id goes both inside the shared payload and on the envelope as sender.
            // The target is msg.RecipientId, not a device id.
            var obj = TransferDataObjectFactoryMethod.GetTransferDataObject(
                new SaveVscAuthCredentialsSharedMessage(_connection.GetConnectionId(), msg.VscName, msg.Pin, msg.OfflineId), _connection.GetConnectionId());
            await _connection.SendMessage(msg.RecipientId, obj);
        }

        private async Task OnProvisioningInProgressMessage(ProvisioningInProgressMessage msg)
        {
            var obj = TransferDataObjectFactoryMethod.GetTransferDataObject(
                new ProvisioningInProgressSharedMessage(_connection.GetConnectionId()),
                _connection.GetConnectionId());

            await _connection.SendMessage(msg.RecipientId, obj);
        }

        /// <summary>
        /// Cert and password logon replies share SendUnlockResult. Only the server request and
        /// success flag are used, so other reply fields never leave the service.
        /// </summary>
        internal Task OnLogonWithCertMessageReply(LogonWithCertMessageReply reply)
        {
            return SendUnlockResult(reply.ServerRequest, reply.Success);
        }

        private async Task OnRenewVscAuthMessageReply(RenewVscAuthMessageReply reply)
        {
            // The request's UpdateRequestId is echoed with the success flag, so the answer sent to
            // reply.MobileDeviceId names the request it belongs to.
            var obj = TransferDataObjectFactoryMethod.GetTransferDataObject(
                new RenewVscAuthReplySharedMessage(reply.UpdateRequestId, reply.Success),
                _connection.GetConnectionId());

            await _connection.SendMessage(reply.MobileDeviceId, obj);
        }

        private async Task OnUpdateOfflineAuthDataMessageReply(UpdateOfflineAuthDataMessageReply reply)
        {
            var obj = TransferDataObjectFactoryMethod.GetTransferDataObject(
                new UpdateOfflineAuthDataReplySharedMessage(reply.UpdateRequestId, reply.Success),
                _connection.GetConnectionId());

            await _connection.SendMessage(reply.MobileDeviceId, obj);
        }

        internal Task OnLogonWithPasswordMessageReply(LogonWithPasswordMessageReply reply)
        {
            return SendUnlockResult(reply.ServerRequest, reply.Success);
        }

        /// <summary>
        /// A null serverRequest leaves no one to answer, so the method returns without sending.
        /// Otherwise the UnlockRequestId and success flag go to serverRequest.AuthenticatorId.
        /// </summary>
        private async Task SendUnlockResult(ServerUnlockRequest? serverRequest, bool success)
        {
            if (serverRequest == null)
                return;

            var obj = TransferDataObjectFactoryMethod.GetTransferDataObject(
                new UnlockResultSharedMessage(serverRequest.UnlockRequestId, success),
                _connection.GetConnectionId());

            await _connection.SendMessage(serverRequest.AuthenticatorId, obj);
        }


        /// <summary>
        /// The tenant id and CSR are forwarded unchanged. Any answer arrives later through
        /// ServerMessagesHandler.Handle, not as a result of this call.
        /// </summary>
        private async Task OnCreateCertificateForEntraIdMessage(CreateCertificateForEntraIdMessage msg)
        {
            var obj = TransferDataObjectFactoryMethod.GetTransferDataObject(
                new CreateCertificateForEntraIdSharedMessage(msg.TenantId, msg.CSR),
                _connection.GetConnectionId());

            await _connection.SendMessage(msg.RecipientId, obj);
        }

        /// <summary>
        /// The failure notice carries only this connection's id, with no reason, and goes to
        /// msg.MobileDeviceId.
        /// </summary>
        private async Task OnVscAuthProvisioningFailedMessage(VscAuthProvisioningFailedMessage msg)
        {
            var obj = TransferDataObjectFactoryMethod.GetTransferDataObject(
                new VscAuthProvisioningFailedSharedMessage(_connection.GetConnectionId()),
                _connection.GetConnectionId());

            await _connection.SendMessage(msg.MobileDeviceId, obj);
        }
    }
}
