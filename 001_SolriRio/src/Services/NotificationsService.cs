/*
 * Collects notifications from two sources, the app's own Notify calls and the service's
 * ShowNotificationMessage on the pipe, and sends both through Show. Show reads whether the main
 * window is visible, then queues the list entry and the count increment on the UI thread. If the
 * window shows, that same queued work raises the in-app toast; if not, Show posts a Windows toast
 * from the calling thread. Window visibility arrives as ShowingWindowStateChangedMessage on the
 * local bus. Neither subscription nor the Windows toast registration exists until InitializeAsync
 * has run.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Contracts.Services;
using SolriRio.Interop;
using SolriRio.Models;

namespace SolriRio.Services;

/// <summary>
/// The client's notifications and the service's ones meant for this user (ShowNotificationMessage).
/// Each is kept in Notifications and counted as new; while the main window shows it is raised as an
/// in-app toast (ToastRequested), otherwise shown as a Windows toast through the toast call runner.
/// </summary>
public sealed class NotificationsService : ObservableObject, INotificationsService
{
    /// <summary>
    /// The display time each in-app toast asks for, passed in ToastRequestedEventArgs.
    /// </summary>
    private static readonly TimeSpan InAppToastDuration = TimeSpan.FromSeconds(5);

    private readonly IPubSubPipeClient _pipeClient;
    private readonly IWorkstationHelper _workstationHelper;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IToastCallRunner _toastCallRunner;
    private readonly ILogger<NotificationsService> _logger;
    /// <summary>
    /// Changed on the UI thread only, through the dispatcher.
    /// </summary>
    private readonly ObservableCollection<NotificationModel> _notifications = new();
    /// <summary>
    /// All writes to this field go through _uiDispatcher, so an increment in Show and a reset are
    /// queued one after the other.
    /// </summary>
    private int _newNotificationsCount;
    /// <summary>
    /// volatile because the bus handler may write it on one thread while Show reads it on another.
    /// </summary>
    private volatile bool _isWindowShown;

    public NotificationsService(
        IPubSubPipeClient pipeClient,
        IWorkstationHelper workstationHelper,
        IUiDispatcher uiDispatcher,
        IToastCallRunner toastCallRunner,
        ILogger<NotificationsService> logger)
    {
        _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
        _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
        _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
        _toastCallRunner = toastCallRunner ?? throw new ArgumentNullException(nameof(toastCallRunner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A read-only view over _notifications: consumers see additions, but only this class can
        // add.
        Notifications = new ReadOnlyObservableCollection<NotificationModel>(_notifications);
    }

    public ReadOnlyObservableCollection<NotificationModel> Notifications { get; }

    public int NewNotificationsCount
    {
        get => _newNotificationsCount;
        private set => SetProperty(ref _newNotificationsCount, value);
    }

    /// <summary>
    /// Raised on the UI thread for each notification that comes while the main window shows.
    /// </summary>
    public event EventHandler<ToastRequestedEventArgs>? ToastRequested;

    public async Task InitializeAsync()
    {
        // The main window reports when it shows or hides on the local bus.
        _pipeClient.MetaPubSub.Subscribe<ShowingWindowStateChangedMessage>(
            MetaPubSubUtils.GetSafeHandler<ShowingWindowStateChangedMessage>(OnShowingWindowStateChanged, _logger));

        // The result of the server subscription is not checked, so the local handler is attached
        // either way.
        await _pipeClient.TrySubscribeOnServer<ShowNotificationMessage>();
        _pipeClient.MetaPubSub.Subscribe<ShowNotificationMessage>(
            MetaPubSubUtils.GetSafeHandler<ShowNotificationMessage>(OnShowNotification, _logger));

        try
        {
            // Registration runs through the same toast call runner as each Show. A failure here is
            // logged and initialization still completes.
            _toastCallRunner.Run(() => AppNotificationManager.Default.Register());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Windows toasts could not be registered.");
        }
    }

    public void Notify(
        string message,
        string title,
        NotificationsTypes type,
        [CallerFilePath] string callerFilePath = "",
        [CallerMemberName] string callerMemberName = "")
    {
        // Only the file name of the caller path is logged: a path ending in Foo\Bar.cs logs Bar.
        _logger.LogInformation("Notification ({Type}) from {Caller}.{Member}: {Title}",
            type, Path.GetFileNameWithoutExtension(callerFilePath), callerMemberName, title);
        Show(Create(title, message, type), null, null);
    }

    public void NotifyWithAction(
        string message,
        string title,
        NotificationsTypes type,
        string actionContent,
        string actionArguments,
        [CallerFilePath] string callerFilePath = "",
        [CallerMemberName] string callerMemberName = "")
    {
        _logger.LogInformation("Notification ({Type}) with action {Action} from {Caller}.{Member}: {Title}",
            type, actionArguments, Path.GetFileNameWithoutExtension(callerFilePath), callerMemberName, title);
        Show(Create(title, message, type), actionContent, actionArguments);
    }

    /// <summary>
    /// Queued like every other write to the count, so a reset cannot interleave with an increment
    /// in Show.
    /// </summary>
    public void ResetNewNotificationsCount() => _uiDispatcher.Run(() => NewNotificationsCount = 0);

    private Task OnShowingWindowStateChanged(ShowingWindowStateChangedMessage message)
    {
        // Only the state is recorded; a notification keeps the route chosen when it arrived.
        _isWindowShown = message.IsShow;
        return Task.CompletedTask;
    }

    /// <summary>
    /// A notification that names a user is shown only in that user's client.
    /// </summary>
    private Task OnShowNotification(ShowNotificationMessage message)
    {
        // An empty or missing TargetUserName means the notification shows in every user's client.
        if (!string.IsNullOrEmpty(message.TargetUserName) && !_workstationHelper.IsIntendedForCurrentUser(message.TargetUserName))
        {
            _logger.LogDebug("Service notification for {User} not shown: not this user.", message.TargetUserName);
            return Task.CompletedTask;
        }

        _logger.LogInformation("Service notification ({Type}): {Title}", message.Type, message.Title);
        Show(message, null, null);
        return Task.CompletedTask;
    }

    private void Show(ShowNotificationMessage notification, string? actionContent, string? actionArguments)
    {
        // Read once, before queuing. The list entry, the in-app toast and the Windows toast
        // decision then all follow the same state, even if the window changes while the callback
        // waits in the queue.
        bool windowShown = _isWindowShown;
        _uiDispatcher.Run(() =>
        {
            _notifications.Add(new NotificationModel
            {
                Title = notification.Title,
                Description = notification.Message,
                Type = ToInfoBarSeverity(notification.Type),
                Date = notification.Date,
            });
            // Every notification is counted, whether it shows in-app or as a Windows toast, until
            // ResetNewNotificationsCount sets it back to zero.
            NewNotificationsCount++;

            if (windowShown)
                ToastRequested?.Invoke(this, new ToastRequestedEventArgs(ToInAppToastSeverity(notification.Type), notification.Message, InAppToastDuration));
        });

        // This runs outside the queued callback, on the calling thread, right after the entry is
        // queued.
        if (!windowShown)
            ShowWindowsToast(notification.Title, notification.Message, actionContent, actionArguments);
    }

    /// <summary>
    /// Never throws: a toast Windows refuses is logged, the notification stays in the list.
    /// </summary>
    private void ShowWindowsToast(string title, string message, string? actionContent, string? actionArguments)
    {
        try
        {
            _toastCallRunner.Run(() =>
            {
                var builder = new AppNotificationBuilder().AddText(title).AddText(message);
                // A button is added only when actionContent is given. It carries actionArguments
                // under the key "action", or an empty string when that is null.
                if (actionContent is not null)
                    builder.AddButton(new AppNotificationButton(actionContent).AddArgument("action", actionArguments ?? string.Empty));
                AppNotificationManager.Default.Show(builder.BuildNotification());
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The Windows toast for {Title} could not be shown.", title);
        }
    }

    /// <summary>
    /// Made as the service makes its own, so both carry the same kind of date.
    /// </summary>
    private static ShowNotificationMessage Create(string title, string message, NotificationsTypes type) => type switch
    {
        NotificationsTypes.Warning => ShowNotificationMessageFactory.GetWarningNotificationMessage(title, message),
        NotificationsTypes.Informational => ShowNotificationMessageFactory.GetInformationalNotificationMessage(title, message),
        NotificationsTypes.Success => ShowNotificationMessageFactory.GetSuccessNotificationMessage(title, message),
        _ => ShowNotificationMessageFactory.GetErrorNotificationMessage(title, message),
    };

    /// <summary>
    /// Types without an arm here show as Informational.
    /// </summary>
    private static InfoBarSeverity ToInfoBarSeverity(NotificationsTypes type) => type switch
    {
        NotificationsTypes.Success => InfoBarSeverity.Success,
        NotificationsTypes.Warning => InfoBarSeverity.Warning,
        NotificationsTypes.Error => InfoBarSeverity.Error,
        _ => InfoBarSeverity.Informational,
    };

    /// <summary>
    /// The same mapping as ToInfoBarSeverity, into the in-app toast's own enum.
    /// </summary>
    private static InAppToastSeverity ToInAppToastSeverity(NotificationsTypes type) => type switch
    {
        NotificationsTypes.Success => InAppToastSeverity.Success,
        NotificationsTypes.Warning => InAppToastSeverity.Warning,
        NotificationsTypes.Error => InAppToastSeverity.Error,
        _ => InAppToastSeverity.Informational,
    };
}
