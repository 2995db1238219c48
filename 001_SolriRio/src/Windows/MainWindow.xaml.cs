using System.Runtime.InteropServices;
using Meta.Lib.Modules.PubSub;
using Microsoft.UI.Xaml;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Hotkeys;
using SolriRio.Modules.Subroutines.Messages;
using SolriRio.Services;
using WinRT.Interop;

namespace SolriRio.Windows;

/// <summary>
/// The app's one window. Its window procedure is subclassed for the registered hotkeys and this
/// session's lock changes; closing it only hides it.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// nint matches the pointer-sized handle, WPARAM, LPARAM and result of a window procedure.
    /// </summary>
    private delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    // Held so the delegate the native side calls is not collected.
    private readonly WndProc _wndProc;
    private readonly nint _previousWndProc;
    private readonly nint _hwnd;
    private readonly GlobalHotkeySource _hotkeys;
    private readonly WorkstationLockState _lockState;
    private readonly IMetaPubSub _metaPubSub;

    public MainWindow()
    {
        InitializeComponent();
        Title = Strings.ApplicationName;

        _hotkeys = App.GetService<GlobalHotkeySource>();
        _lockState = App.GetService<WorkstationLockState>();
        _metaPubSub = App.GetService<IMetaPubSub>();

        _hwnd = WindowNative.GetWindowHandle(this);
        _wndProc = OnWindowMessage;
        // The previous procedure is kept so that every message still reaches it.
        _previousWndProc = NativeMethods.SetWindowLongPtr(_hwnd, NativeMethods.GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(_wndProc));
        // Delivers WM_WTSSESSION_CHANGE for this session only; the lock state is updated from it.
        NativeMethods.WTSRegisterSessionNotification(_hwnd, NativeMethods.NOTIFY_FOR_THIS_SESSION);
        _ = _hotkeys.RegisterAsync(_hwnd, DispatcherQueue);

        AppWindow.Closing += (sender, args) =>
        {
            // Cancelling keeps the window alive. Hotkeys and session notifications are released
            // only in Closed, so they stay active while the window is hidden.
            args.Cancel = true;
            AppWindow.Hide();
            // Notifications go to Windows toasts while the window is hidden.
            _ = _metaPubSub.Publish(new ShowingWindowStateChangedMessage(false));
        };
        Closed += (_, _) =>
        {
            _hotkeys.Unregister();
            NativeMethods.WTSUnRegisterSessionNotification(_hwnd);
        };

        _metaPubSub.Subscribe<ShowActivateMainWindowMessage>(OnShowActivateMainWindow);
    }

    private Task OnShowActivateMainWindow(ShowActivateMainWindowMessage message)
    {
        // Show and activate run on the window's dispatcher whatever thread delivers the message;
        // the handler returns at once.
        DispatcherQueue.TryEnqueue(() =>
        {
            AppWindow.Show();
            Activate();
            _ = _metaPubSub.Publish(new ShowingWindowStateChangedMessage(true));
        });
        return Task.CompletedTask;
    }

    private nint OnWindowMessage(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case NativeMethods.WM_HOTKEY:
                _hotkeys.OnWmHotkey(wParam);
                break;
            case NativeMethods.WM_WTSSESSION_CHANGE:
                _lockState.OnWmWtsSessionChange(wParam);
                break;
        }

        // Hotkey and session messages are observed, not consumed: they too go on to the previous
        // procedure, and its result is returned.
        return NativeMethods.CallWindowProc(_previousWndProc, hWnd, msg, wParam, lParam);
    }
}
