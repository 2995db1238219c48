/*
 * Handles each LogonWithPasswordMessage published on the pub/sub bus. For each request it calls
 * LiftIfLocked, asks the workstation unlocker to log on with the given username and password, and
 * waits for the outcome. It then publishes a correlated reply and, after that, a success or
 * failure message depending on whether the outcome was Accepted.
 */
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit.Messages;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.RemoteAuth.Messages;
using ServiceLibrary.Implementation.PubSubMessages;
using ServiceLibrary.Implementation.ScreenActivation;

namespace ServiceLibrary.Implementation.Modules.RemoteAuth;

sealed class RemoteAuthModule
{
    private readonly IWorkstationUnlocker _workstationUnlocker;
    private readonly MobileLogonCurtainLifter _curtainLifter;
    private readonly ILogger<RemoteAuthModule> _logger;
    private readonly IMetaPubSub _metaPubSub;

    public RemoteAuthModule(IWorkstationUnlocker workstationUnlocker,
                            MobileLogonCurtainLifter curtainLifter,
                            IMetaPubSub metaPubSub,
                            ILogger<RemoteAuthModule> log)
    {
        _workstationUnlocker = workstationUnlocker;
        _curtainLifter = curtainLifter ?? throw new ArgumentNullException(nameof(curtainLifter));
        _metaPubSub = metaPubSub;
        _logger = log;

        // The constructor subscribes at once, so requests are handled from the moment the module
        // is created. The handler is wrapped by MetaPubSubUtils.GetSafeAsyncHandler along with the
        // logger.
        _metaPubSub.Subscribe<LogonWithPasswordMessage>(
            MetaPubSubUtils.GetSafeAsyncHandler<LogonWithPasswordMessage>(LogonWithPassword, _logger), null);
    }

    /// <summary>
    /// Ask the workstation unlocker for a password based logon on every incoming request.
    /// Returns the per-request outcome via LogonWithPasswordMessageReply.
    /// </summary>
    private async Task LogonWithPassword(LogonWithPasswordMessage msg)
    {
        // Runs before the logon request on every message, whatever the outcome turns out to be.
        _curtainLifter.LiftIfLocked();
        // The third argument is always an empty string on this path.
        LogonResultWait outcome = await _workstationUnlocker.SendLogonRequest(msg.Username, msg.Password,
                                                                              string.Empty, msg.ClientId);

        // Logs the username and client ID, never the password. An empty client ID is shown as
        // "(empty)".
        _logger.LogInformation("LogonWithPassword: outcome={Outcome}, request={RequestUsername}, clientId={ClientId}",
                               outcome, msg.Username,
                               string.IsNullOrEmpty(msg.ClientId) ? "(empty)" : msg.ClientId);

        // The correlated reply goes out before the follow-up message below, so the requester
        // receives its outcome first.
        await _metaPubSub.SafePublish(msg.Reply(outcome), null);

        // Only Accepted produces WorkstationUnlockByMobilePerformedMessage(false); every other
        // outcome publishes WorkstationUnlockFailedMessage.
        if (outcome == LogonResultWait.Accepted)
            await _metaPubSub.SafePublish(new WorkstationUnlockByMobilePerformedMessage(false), null);
        else
            await _metaPubSub.SafePublish(new WorkstationUnlockFailedMessage(), _logger);
    }
}
