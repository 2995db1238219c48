using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Contracts.Services;
using SolriRio.Windows;

namespace SolriRio.Services;

/// <summary>
/// Whether this process's session is locked: read from Windows at start, then kept from the session
/// changes the main window receives (WM_WTSSESSION_CHANGE, registered for this session only). Each
/// lock and unlock is also told to the service as a SessionStateChangedMessage.
/// </summary>
public sealed class WorkstationLockState : IWorkstationLockState
{
    private readonly IPubSubPipeClient _pipeClient;
    private readonly ILogger<WorkstationLockState> _logger;
    private volatile bool _isLocked;

    public WorkstationLockState(
        IWorkstationHelper workstationHelper,
        IPubSubPipeClient pipeClient,
        ILogger<WorkstationLockState> logger)
    {
        ArgumentNullException.ThrowIfNull(workstationHelper);
        _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _isLocked = workstationHelper.IsCurrentSessionLocked();
    }

    public bool IsLocked => _isLocked;

    public event EventHandler? Unlocked;

    /// <summary>
    /// wParam carries the session change; only lock and unlock change the state.
    /// </summary>
    public void OnWmWtsSessionChange(nint wParam)
    {
        bool isLocked;
        switch ((int)wParam)
        {
            case NativeMethods.WTS_SESSION_LOCK:
                isLocked = true;
                break;
            case NativeMethods.WTS_SESSION_UNLOCK:
                isLocked = false;
                break;
            default:
                return;
        }

        _isLocked = isLocked;
        _logger.LogInformation("Session {State}.", isLocked ? "locked" : "unlocked");
        // Not awaited: the window procedure does not wait for the pipe.
        _ = _pipeClient.SafePublishOnServer(new SessionStateChangedMessage(isLocked), _logger);

        if (!isLocked)
            Unlocked?.Invoke(this, EventArgs.Empty);
    }
}
