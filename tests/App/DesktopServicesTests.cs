/*
 * Checks three desktop services built by hand instead of through the host: the notification
 * service over an unconnected pipe client, the toast call runner over a fake process token, and
 * the workstation lock state over a real pipe server. Each test drives its service from a
 * SimulatedWorkstation or from messages published on a MetaPubSub. It then asserts on the counters
 * and lists that the fakes record. In the lock test the server is started and the client connected
 * before the state object is made, because the state's messages reach the server's bus only
 * through that pipe.
 */
using System.Threading.Channels;
using Meta.Lib.Modules.PubSub;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32.SafeHandles;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Contracts.Services;
using SolriRio.Interop;
using SolriRio.Services;
using SolriRio.Windows;
using Workstation;

namespace Security.Tests.App;

public class DesktopServicesTests
{
    [Fact]
    public async Task Notifications_are_kept_and_shown_in_app_while_the_window_shows_else_as_a_windows_toast()
    {
        var workstation = new SimulatedWorkstation();
        // Logon returns the new session's id, and making it the current session lets the service
        // see ann of CORP as the signed-in user.
        workstation.CurrentSessionId = workstation.Logon("ann", "CORP", UnlockAccountType.Domain);
        // This client is never connected. Its MetaPubSub serves as a local bus that the service
        // listens on, so messages published on it below reach the service directly.
        var pipe = new PubSubPipeClient("test-notes");
        var windows = new RefusingToasts();
        var notes = new NotificationsService(pipe, workstation, new InlineUiDispatcher(), windows, NullLogger<NotificationsService>.Instance);
        var toasts = new List<ToastRequestedEventArgs>();
        notes.ToastRequested += (_, e) => toasts.Add(e);
        // InitializeAsync runs before Notify because one of the two expected Windows calls, the
        // registration, is made here.
        await notes.InitializeAsync();

        // The window is hidden: a Windows toast, which Windows refuses here; the list keeps the notification.
        notes.Notify("Battery low", "Key One", NotificationsTypes.Warning);
        Assert.Empty(toasts);
        // Both calls throw COMException from RefusingToasts, yet Notify returns normally and
        // raises no in-app toast, since the window is hidden.
        Assert.Equal(2, windows.Calls); // registration and the toast

        // Once the window shows, notifications go to ToastRequested instead of Windows, so the
        // Windows call count stays at 2.
        await pipe.MetaPubSub.Publish(new ShowingWindowStateChangedMessage(true));
        // Only one in-app toast follows, so the one for bob is expected to be dropped, while the
        // one for CORP\ann, the current user, is shown and kept.
        await pipe.MetaPubSub.Publish(ShowNotificationMessageFactory.GetErrorNotificationMessage("Offline sign-in", "Failed", "bob"));
        await pipe.MetaPubSub.Publish(ShowNotificationMessageFactory.GetErrorNotificationMessage("Offline sign-in", "Failed", @"CORP\ann"));

        var toast = Assert.Single(toasts);
        Assert.Equal((InAppToastSeverity.Error, "Failed"), (toast.Severity, toast.Message));
        Assert.Equal(2, windows.Calls);
        // The list keeps both the refused-toast warning and the shown error, mapped to InfoBar
        // severities in arrival order. Resetting zeroes the new count but leaves the list intact.
        Assert.Equal([InfoBarSeverity.Warning, InfoBarSeverity.Error], notes.Notifications.Select(n => n.Type));
        Assert.Equal(2, notes.NewNotificationsCount);
        notes.ResetNewNotificationsCount();
        Assert.Equal((0, 2), (notes.NewNotificationsCount, notes.Notifications.Count));
    }

    [Fact]
    public void Toast_calls_of_an_unelevated_uiaccess_process_try_once_to_lower_the_token_then_run_with_the_process_token()
    {
        // The fake reports an unelevated uiAccess process whose lowered copy always fails, so the
        // runner's attempt to lower the token cannot succeed.
        var token = new Token();
        var runner = new ToastCallRunner(token, NullLogger<ToastCallRunner>.Instance);

        Assert.Equal(1, runner.Run(() => 1));
        Assert.Equal(2, runner.Run(() => 2));
        // Each call returns its own result with the process token. One copy across two calls shows
        // that lowering is tried only on the first call and not again after it failed.
        Assert.Equal((0x2010u, 1), (token.LoweredTo, token.Copies));
    }

    [Fact]
    public async Task Lock_state_starts_from_windows_follows_the_sessions_lock_and_unlock_and_tells_the_service()
    {
        // A fresh pipe name per run keeps this server apart from any other test's pipe.
        string pipeName = "test-" + Guid.NewGuid().ToString("N");
        var serviceBus = new MetaPubSub();
        var told = Channel.CreateUnbounded<bool>();
        // The channel queues each IsLocked value the service side receives, so the test can read
        // them in order and bound each read with a timeout.
        serviceBus.Subscribe<SessionStateChangedMessage>(m => told.Writer.WriteAsync(m.IsLocked).AsTask());
        using var server = new PubSubPipeServer(serviceBus);
        server.StartServer(pipeName);
        using var pipe = new PubSubPipeClient(pipeName);
        await pipe.ConnectToServer(10000);

        var workstation = new SimulatedWorkstation();
        uint ann = workstation.CurrentSessionId = workstation.Logon("ann", "CORP", UnlockAccountType.Domain);
        // The session is locked before the state object exists, so IsLocked being true must come
        // from reading the workstation at construction, not from a session-change message.
        workstation.Lock(ann);
        var state = new WorkstationLockState(workstation, pipe, NullLogger<WorkstationLockState>.Instance);
        int unlocks = 0;
        state.Unlocked += (_, _) => unlocks++;
        Assert.True(state.IsLocked);

        state.OnWmWtsSessionChange(NativeMethods.WTS_SESSION_UNLOCK);
        // Each unlock and lock is told to the service; the 10-second bound keeps a missing message
        // from hanging the run.
        Assert.False(await told.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        state.OnWmWtsSessionChange(NativeMethods.WTS_SESSION_LOCK);
        Assert.True(await told.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        state.OnWmWtsSessionChange(0x1); // WTS_CONSOLE_CONNECT: no lock change

        // After the final lock and the unrelated event, the state stays locked, Unlocked fired
        // once for the single unlock, and no further message was sent.
        Assert.True(state.IsLocked);
        Assert.Equal(1, unlocks);
        Assert.False(told.Reader.TryRead(out _));
    }

    /// <summary>An unelevated process with uiAccess at the high level; no token copy can be made here.</summary>
    private sealed class Token : IProcessTokenIntegrity
    {
        /// <summary>
        /// These record the last integrity level asked for and how many lowered copies were
        /// requested.
        /// </summary>
        public uint LoweredTo;
        public int Copies;

        /// <summary>
        /// The parameterless overload describes this process; the overload for another process id
        /// always returns null.
        /// </summary>
        public ProcessTokenState? TryReadState() => new ProcessTokenState(0x3000, true, false);
        public ProcessTokenState? TryReadState(int processId) => null;
        public SafeAccessTokenHandle? TryCreateLoweredCopy(uint integrityLevel)
        {
            (LoweredTo, Copies) = (integrityLevel, Copies + 1);
            // A null copy means lowering failed, which sends the runner back to the process token.
            return null;
        }
        /// <summary>
        /// Throws if reached; with every copy null there is no token to impersonate with.
        /// </summary>
        public T RunImpersonated<T>(SafeAccessTokenHandle token, Func<T> call) => throw new NotSupportedException();
    }
}
