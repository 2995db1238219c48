/*
 * Answers a certificate logon request with its correlation id and server request echoed back, an
 * outcome, and whether the pairing was missing.
 */
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.PubSubMessages;
using System;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages;

internal sealed class LogonWithCertMessageReply
{
    public Guid CorrelationId { get; }
    public ServerUnlockRequest ServerRequest { get; }
    public LogonResultWait Outcome { get; }
    public bool PairMissing { get; }
    /// <summary>
    /// Only Accepted counts as success. A pair-missing reply is built with Refused, so Success is
    /// false there.
    /// </summary>
    public bool Success => Outcome == LogonResultWait.Accepted;

    public LogonWithCertMessageReply(Guid correlationId, ServerUnlockRequest serverRequest, LogonResultWait outcome, bool pairMissing = false)
    {
        CorrelationId = correlationId;
        ServerRequest = serverRequest;
        Outcome = outcome;
        PairMissing = pairMissing;
    }
}
