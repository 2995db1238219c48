/*
 * Holds one certificate logon request and builds the replies to it. Every reply is stamped with
 * this request's correlation id and its ServerUnlockRequest, so a receiver can match a reply to
 * the request it answers. The constructor rejects nulls for most fields up front, so later
 * handlers can use them without checking.
 */
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.PubSubMessages;
using System;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages;

internal sealed class LogonWithCertMessage
{
    /// <summary>
    /// A new Guid is drawn for each instance; the Reply methods copy it unchanged into each reply.
    /// </summary>
    public Guid CorrelationId { get; } = Guid.NewGuid();
    /// <summary>
    /// Not null-checked, unlike the string fields, so it may be null and is passed on as is.
    /// </summary>
    public ServerUnlockRequest ServerRequest { get; }
    public string MobileDeviceId { get; }
    public string Pin { get; set; }
    public string Username { get; set; }
    public string Domain { get; set; }
    public bool WaitOfflinePasswordUpdate { get; set; }
    public string ClientId { get; set; }

    public LogonWithCertMessage(ServerUnlockRequest serverRequest, string mobileDeviceId, string clientId, string pin, string username, string domain, bool waitOfflinePasswordUpdate)
    {
        ServerRequest = serverRequest;
        // Each required string throws ArgumentNullException with its parameter name. Empty strings
        // are accepted.
        MobileDeviceId = mobileDeviceId ?? throw new ArgumentNullException(nameof(mobileDeviceId));
        ClientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
        Pin = pin ?? throw new ArgumentNullException(nameof(pin));
        Username = username ?? throw new ArgumentNullException(nameof(username));
        Domain = domain ?? throw new ArgumentNullException(nameof(domain));
        // A plain flag, taken as given with no validation.
        WaitOfflinePasswordUpdate = waitOfflinePasswordUpdate;
    }

    /// <summary>
    /// Reply to the ServiceLibrary 
    /// </summary>
    public LogonWithCertMessageReply Reply(LogonResultWait outcome) => new(CorrelationId, ServerRequest, outcome);

    /// <summary>
    /// Reply to the ServiceLibrary that the pair is missing
    /// </summary>
    public LogonWithCertMessageReply ReplyPairMissing() => new(CorrelationId, ServerRequest, LogonResultWait.Refused, pairMissing: true);
}
