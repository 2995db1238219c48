/*
 * Carries credentials and a client ID for one password logon request, together with a fresh
 * correlation GUID. Reply builds a reply that copies this GUID and the server request, so a
 * requester can match the reply to its own request.
 */
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.PubSubMessages;

namespace ServiceLibrary.Implementation.Modules.RemoteAuth.Messages;

/// <summary>
/// CorrelationId binds the request to the exact Reply.
/// </summary>
sealed class LogonWithPasswordMessage
{
    /// <summary>For tracking/logging only. Not used for credential composition.</summary>
    public ServerUnlockRequest ServerRequest { get; }

    public string Username    { get; set; }
    public string Password    { get; set; }
    public string ClientId    { get; set; }
    /// <summary>
    /// A new GUID is generated for each instance, so two requests with identical fields still get
    /// different correlation IDs.
    /// </summary>
    public Guid   CorrelationId { get; } = Guid.NewGuid();

    public LogonWithPasswordMessage(ServerUnlockRequest serverRequest,
                                    string clientId, string username, string password)
    {
        ServerRequest = serverRequest;
        // ServerRequest may be null, but clientId, username and password throw
        // ArgumentNullException when null.
        ClientId      = clientId ?? throw new ArgumentNullException(nameof(clientId));
        Username      = username ?? throw new ArgumentNullException(nameof(username));
        Password      = password ?? throw new ArgumentNullException(nameof(password));
    }

    public LogonWithPasswordMessageReply Reply(LogonResultWait outcome)
    {
        return new LogonWithPasswordMessageReply(CorrelationId, ServerRequest, outcome);
    }
}
