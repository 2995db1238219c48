/*
 * Turns inbound transfer objects from the server into internal pub/sub messages. Handle compares
 * the envelope's DataType string with the full .NET type name of each shared message, deserializes
 * SerializedData as that type with System.Text.Json, and publishes a matching internal message.
 * Other subscribers do the work, and some of their replies leave again through MessagesSender. A
 * payload that deserializes to null throws, while a DataType matching no branch is ignored without
 * logging. The two unlock branches also require a routing id and refuse the request when it is
 * missing.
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

namespace ServiceLibrary.Implementation.ServerCommunication.MessagesCommunication
{
    internal class ServerMessagesHandler : IServerMessagesHandler
    {
        private readonly IMetaPubSub _metaPubSub;
        /// <summary>
        /// Used only to show an error to the user when an unlock request lacks a routing id.
        /// </summary>
        private readonly CredentialProviderProxy _credentialProviderProxy;
        private readonly ILogger<ServerMessagesHandler> _logger;

        public ServerMessagesHandler(IMetaPubSub metaPubSub, CredentialProviderProxy credentialProviderProxy, ILogger<ServerMessagesHandler> logger)
        {
            _metaPubSub = metaPubSub;
            _credentialProviderProxy = credentialProviderProxy;
            _logger = logger;
        }

        /// <summary>
        /// Null ids become empty strings, so every ServerUnlockRequest built here holds non-null
        /// ids. Either may still be empty and is echoed as such in the unlock result.
        /// </summary>
        private static ServerUnlockRequest ServerRequestOf(string? senderId, string? unlockRequestId)
        {
            return new ServerUnlockRequest(senderId ?? string.Empty, unlockRequestId ?? string.Empty);
        }

        /// <summary>
        /// Branches are tried in order and at most one runs. Matching needs the exact full type
        /// name, so a DataType naming the same class under another namespace matches nothing and
        /// the call returns with no effect. Deserialization errors and the null-payload exceptions
        /// propagate to the caller.
        /// </summary>
        public async Task Handle(TransferDataObject obj)
        {
            // Process unlock through VSC challenge / response
            if (obj.DataType == typeof(UnlockWithVscSharedMessage).FullName)
            {
                // A JSON literal null yields null and reaches the else branch. Malformed JSON
                // makes Deserialize throw JsonException before that check.
                var vscUnlockMsg = JsonSerializer.Deserialize<UnlockWithVscSharedMessage>(obj.SerializedData);

                if (vscUnlockMsg != null)
                {
                    // The server request is built before the routing check, so even the refusal
                    // below can be answered to the sender.
                    var serverRequest = ServerRequestOf(vscUnlockMsg.SenderId, vscUnlockMsg.UnlockRequestId);
                    // Traced for RoutingId "": a warning is logged and the translated
                    // incompatibility error is shown through the credential provider. A Refused
                    // LogonWithCertMessageReply carrying serverRequest is then published, for
                    // MessagesSender to relay as an unlock result. The method returns with no
                    // logon started and no action cause recorded.
                    if (string.IsNullOrEmpty(vscUnlockMsg.RoutingId))
                    {
                        _logger.LogWarning("UnlockWithVscSharedMessage missing RoutingId (clientId). Old mobile authenticator version is not compatible with Terminal Server support.");
                        string msg = TranslationSource.Instance["Error.Clarification.MobileAuthenticatorIncompatible"];
                        await _credentialProviderProxy.SendError(msg, null);
                        await _metaPubSub.Publish(new LogonWithCertMessageReply(Guid.NewGuid(), serverRequest, LogonResultWait.Refused, false));
                        return;
                    }

                    // The action cause is awaited before the logon request is published, so it
                    // goes out first. Here passwordless is true, it is false in the password
                    // branch, and no mobile name is given.
                    await _metaPubSub.SafePublish(
                        new RecordWorkstationActionCauseMessage(WorkstationActionCause.MobileServer(passwordless: true, mobileName: null)),
                        _logger);

                    // Pin, credentials and the wait-for-offline-password-update flag are forwarded
                    // as received, with no checks here.
                    await _metaPubSub.Publish(new LogonWithCertMessage(
                        serverRequest,
                        vscUnlockMsg.MobileDeviceId,
                        vscUnlockMsg.RoutingId,
                        vscUnlockMsg.Pin,
                        vscUnlockMsg.Username,
                        vscUnlockMsg.Domain,
                        vscUnlockMsg.WaitOfflinePasswordUpdate));
                }
                else
                {
                    // Nothing has been published in this branch when it throws, so no unlock
                    // result is sent for this request.
                    throw new Exception("Deserialized object is null");
                }
            }

            // Request for provision
            else if (obj.DataType == typeof(ProvisionVscAuthSharedMessage).FullName)
            {
                var msg = JsonSerializer.Deserialize<ProvisionVscAuthSharedMessage>(obj.SerializedData);

                if (msg != null)
                {
                    // Fields are copied one to one with no checks. This branch uses Publish, while
                    // the account and Entra ID branches further down use SafePublish.
                    await _metaPubSub.Publish(
                        new ProvisionVscAuthMessage(
                            msg.MobileDeviceId,
                            msg.CertificateTemplateId,
                            msg.CertificateConfig,
                            msg.CspName,
                            msg.UserName,
                            msg.DomainName,
                            msg.MobileDeviceName,
                            msg.PhysicalMobileDeviceId,
                            msg.Token));
                }
                else
                {
                    throw new Exception($"Deserialized object is null");
                }
            }

            // Result of saving VSC credentials
            else if (obj.DataType == typeof(SaveVscCredentialsReplySharedMessage).FullName)
            {
                var msg = JsonSerializer.Deserialize<SaveVscCredentialsReplySharedMessage>(obj.SerializedData);

                if (msg != null)
                {
                    // Any outcome other than a successful save is reported as UnknownError. The
                    // reply does not carry a finer error code.
                    await _metaPubSub.Publish(
                        new SaveVscAuthCredentialsMessageReply(msg.CredentialsSaved
                        ? Modules.VscAuth.Enums.CredentialsSavingErrorCode.Ok
                        : Modules.VscAuth.Enums.CredentialsSavingErrorCode.UnknownError));
                }
                else
                {
                    throw new Exception($"Deserialized object is null");
                }
            }

            // Update offline auth data request from mobile device
            else if (obj.DataType == typeof(UpdateOfflineAuthDataSharedMessage).FullName)
            {
                var msg = JsonSerializer.Deserialize<UpdateOfflineAuthDataSharedMessage>(obj.SerializedData);

                if (msg != null)
                {
                    // The update request id and mobile device id travel with the request, matching
                    // the fields UpdateOfflineAuthDataMessageReply uses to answer. The HOTP
                    // secret, code length and max count are passed on unchecked.
                    await _metaPubSub.Publish(new UpdateOfflineAuthDataMessage(msg.SenderId, msg.UpdateRequestId, msg.MobileDeviceId, msg.OfflineId, msg.HotpSecret,
                        msg.CodeLength, msg.MaxCodesCount, msg.Pin, msg.Username, msg.Domain));
                }
                else
                {
                    throw new Exception($"Deserialized object is null");
                }
            }


            // Renew VSC certificate after offline OTP depeletion
            else if (obj.DataType == typeof(RenewVscAuthSharedMessage).FullName)
            {
                var msg = JsonSerializer.Deserialize<RenewVscAuthSharedMessage>(obj.SerializedData);

                if (msg != null)
                {
                    // Unlike the Entra ID renewal below, this request carries a certificate
                    // template id and config.
                    await _metaPubSub.Publish(new RenewVscAuthMessage(
                        msg.SenderId,
                        msg.MobileDeviceId,
                        msg.RenewRequestId,
                        msg.VscName,
                        msg.Pin,
                        msg.CertificateTemplateId,
                        msg.CertificateConfig,
                        msg.Token));
                }
                else
                {
                    throw new Exception($"Deserialized object is null");
                }
            }

            // Process unlock through PIN / Password
            else if (obj.DataType == typeof(UnlockWithPasswordSharedMessage).FullName)
            {
                var unlockWithPasswordMsg = JsonSerializer.Deserialize<UnlockWithPasswordSharedMessage>(obj.SerializedData);

                if (unlockWithPasswordMsg != null)
                {
                    var serverRequest = ServerRequestOf(unlockWithPasswordMsg.SenderId, unlockWithPasswordMsg.UnlockRequestId);
                    // Same refusal path as the certificate unlock: the error is shown and a
                    // Refused LogonWithPasswordMessageReply is published with serverRequest. No
                    // logon is attempted, and this reply takes no separate success argument.
                    if (string.IsNullOrEmpty(unlockWithPasswordMsg.RoutingId))
                    {
                        _logger.LogWarning("UnlockWithPasswordSharedMessage missing RoutingId (clientId). Old mobile authenticator version is not compatible with Terminal Server support.");
                        string msg = TranslationSource.Instance["Error.Clarification.MobileAuthenticatorIncompatible"];
                        await _credentialProviderProxy.SendError(msg, null);
                        await _metaPubSub.Publish(new LogonWithPasswordMessageReply(Guid.NewGuid(), serverRequest, LogonResultWait.Refused));
                        return;
                    }

                    await _metaPubSub.SafePublish(
                        new RecordWorkstationActionCauseMessage(WorkstationActionCause.MobileServer(passwordless: false, mobileName: null)),
                        _logger);

                    // Only the routing id, username and password are forwarded. Unlike the
                    // certificate branch, neither the mobile device id nor the domain is passed
                    // on.
                    await _metaPubSub.Publish(new LogonWithPasswordMessage(
                        serverRequest,
                        unlockWithPasswordMsg.RoutingId,
                        unlockWithPasswordMsg.Username,
                        unlockWithPasswordMsg.Password));
                }
                else
                {
                    throw new Exception("Deserialized object is null");
                }
            }

            // Account creation result
            else if (obj.DataType == typeof(AccountWithPasswordCreationResultSharedMessage).FullName)
            {
                var result = JsonSerializer.Deserialize<AccountWithPasswordCreationResultSharedMessage>(obj.SerializedData);

                if (result != null)
                {
                    // Only IsSuccess is taken from the result, and the logger is not passed to
                    // SafePublish here.
                    await _metaPubSub.SafePublish(new AccountWithPasswordCreationResultMessage(result.IsSuccess));
                }
                else
                {
                    throw new Exception($"Deserialized object is null");
                }
            }


            // Result of CreateCertificateForEntraIdSharedMessage request
            else if (obj.DataType == typeof(CreateCertificateForEntraIdSharedMessageReply).FullName)
            {
                var msg = JsonSerializer.Deserialize<CreateCertificateForEntraIdSharedMessageReply>(obj.SerializedData);

                if (msg != null)
                {
                    // The issued certificate and the CA public certificate are handed on together.
                    // No tenant or request id is included to tie them to a particular request.
                    await _metaPubSub.SafePublish(
                        new CreateCertificateForEntraIdMessageReply(msg.Certificate, msg.CaPublicCertificate)
                    );
                }
                else
                {
                    throw new Exception($"Deserialized object is null");
                }
            }
            // Request for provision Entra Id VscAuth
            else if (obj.DataType == typeof(ProvisionEntraIdVscAuthSharedMessage).FullName)
            {
                var msg = JsonSerializer.Deserialize<ProvisionEntraIdVscAuthSharedMessage>(obj.SerializedData);

                if (msg != null)
                {
                    // Arguments are positional, so their order must follow the
                    // ProvisionEntraIdVscAuthMessage constructor. No certificate template or
                    // config is sent, unlike the ProvisionVscAuthSharedMessage branch.
                    await _metaPubSub.SafePublish(
                        new ProvisionEntraIdVscAuthMessage(
                            msg.MobileDeviceId,
                            msg.UserName,
                            msg.MobileDeviceName,
                            msg.PhysicalMobileDeviceId,
                            msg.Domain,
                            msg.Token,
                            msg.CspName
                            ));
                }
                else
                {
                    throw new Exception($"Deserialized object is null");
                }
            }
            // Request for Entra Id certificate renewal
            else if (obj.DataType == typeof(RenewEntraIdVscAuthSharedMessage).FullName)
            {
                var msg = JsonSerializer.Deserialize<RenewEntraIdVscAuthSharedMessage>(obj.SerializedData);

                if (msg != null)
                {
                    // No certificate template or config is included here, and the SenderId and
                    // RenewRequestId are passed so a reply can be addressed.
                    await _metaPubSub.SafePublish(
                        new RenewEntraIdVscAuthMessage(
                            msg.SenderId,
                            msg.MobileDeviceId,
                            msg.RenewRequestId,
                            msg.VscName,
                            msg.Pin,
                            msg.Token
                            ));
                }
                else
                {
                    throw new Exception($"Deserialized object is null");
                }
            }
        }
    }
}
