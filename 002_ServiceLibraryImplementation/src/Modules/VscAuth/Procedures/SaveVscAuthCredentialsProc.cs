/*
 * Sends a VSC name, PIN and offline id to the credential-saving subscriber and waits for its
 * reply. The reply code and the transport failures are turned into CredentialsSavingException with
 * a matching reason. A normal return means the reply was Ok.
 */
using Meta.Lib.Exceptions;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.VscAuth.Enums;
using ServiceLibrary.Implementation.Modules.VscAuth.Exceptions;
using ServiceLibrary.Implementation.Modules.VscAuth.Messages;
using System;
using System.Text;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Procedures;

/// <summary>
/// Sends PIN and VscName to Vendor Processor service.
/// </summary>
internal sealed class SaveVscAuthCredentialsProc
{
    private readonly ILogger _log;
    private readonly IMetaPubSub _messenger;
    /// <summary>
    /// Created with each instance but not read or completed by this class's code.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();

    public SaveVscAuthCredentialsProc(IMetaPubSub messenger, ILogger log)
    {
        _log = log;
        _messenger = messenger;
    }

    /// <summary>
    /// The PIN arrives as bytes and is decoded as ASCII before sending. Bytes above 127 become '?',
    /// so a PIN like "1234" must be plain ASCII digits to survive intact.
    /// </summary>
    public async Task Run(string recipientId, string vscName, byte[] pin, char offlineId, int timeout)
    {
        try
        {
            var message = new SaveVscAuthCredentialsMessage(recipientId, vscName, Encoding.ASCII.GetString(pin), offlineId);
            // DeliverAtLeastOnce asks the pub/sub layer to keep the message for delivery instead
            // of failing only because no subscriber is present at that instant.
            var reply = await _messenger.Process<SaveVscAuthCredentialsMessage, SaveVscAuthCredentialsMessageReply>(
                message,
                timeout,
                new PubSubOptions { DeliverAtLeastOnce = true }
                );

            // Any reply code other than Ok is rethrown with that code. This exception type is not
            // caught below, so it reaches the caller as is.
            if (reply.ErrorCode != CredentialsSavingErrorCode.Ok)
                throw new CredentialsSavingException(reply.ErrorCode);
        }
        catch (NoSubscribersException ex)
        {
            // A missing subscriber becomes ServiceUnavailable.
            _log.LogError(ex, $"NoSubscribersException when running {nameof(SaveVscAuthCredentialsProc)}");
            throw new CredentialsSavingException(CredentialsSavingErrorCode.ServiceUnavailable);
        }
        catch (TimeoutException ex)
        {
            // No reply within the timeout becomes SaveOperationTimeout.
            _log.LogError(ex, $"TimeoutException when running {nameof(SaveVscAuthCredentialsProc)}");
            throw new CredentialsSavingException(CredentialsSavingErrorCode.SaveOperationTimeout);
        }
    }
}
