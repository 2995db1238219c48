/*
 * Holds the outcome of one password logon together with the correlation ID and server request
 * copied from the originating message.
 */
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.PubSubMessages;

namespace ServiceLibrary.Implementation.Modules.RemoteAuth.Messages;

sealed class LogonWithPasswordMessageReply
{
    /// <summary>Copied from the originating message.</summary>
    public Guid CorrelationId { get; }

    public ServerUnlockRequest        ServerRequest { get; }
    public LogonResultWait            Outcome        { get; }

    /// <summary>
    /// True only for Accepted; every other LogonResultWait value counts as a failure.
    /// </summary>
    public bool Success => Outcome == LogonResultWait.Accepted;

    public LogonWithPasswordMessageReply(Guid correlationId,
                                         ServerUnlockRequest serverRequest,
                                         LogonResultWait outcome)
    {
        CorrelationId = correlationId;
        ServerRequest = serverRequest;
        Outcome       = outcome;
    }
}
