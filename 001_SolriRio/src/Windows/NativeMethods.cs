/*
 * Win32 constants and P/Invoke declarations for session notifications, hotkeys, window
 * subclassing, workstation locking, DPI and icons. After WTSRegisterSessionNotification, a window
 * receives WM_WTSSESSION_CHANGE with WTS_SESSION_LOCK or WTS_SESSION_UNLOCK in wParam, until
 * WTSUnRegisterSessionNotification is called. SetWindowLongPtr with GWLP_WNDPROC installs a new
 * window procedure and returns the old one; unhandled messages are then passed on to the old one
 * through CallWindowProc.
 */
using System.Runtime.InteropServices;

namespace SolriRio.Windows
{
    public static class NativeMethods
    {
        public const int WM_HOTKEY = 0x0312;
        public const int WM_WTSSESSION_CHANGE = 0x02B1;
        public const int WTS_SESSION_LOCK = 0x7;
        public const int WTS_SESSION_UNLOCK = 0x8;
        public const int NOTIFY_FOR_THIS_SESSION = 0;
        public const int GWLP_WNDPROC = -4;

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSRegisterSessionNotification(nint hWnd, int dwFlags);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSUnRegisterSessionNotification(nint hWnd);

        [DllImport("User32.dll", SetLastError = true)]
        public static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

        [DllImport("User32.dll", SetLastError = true)]
        public static extern nint CallWindowProc(nint lpPrevWndFunc, nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("User32.dll", SetLastError = true)]
        public static extern bool LockWorkStation();

        /// <summary>
        /// Returns the window's DPI; a value of 96 means 100% scaling.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int GetDpiForWindow(nint hwnd);

        /// <summary>The system's default application icon, for LoadIcon with no module.</summary>
        public const int IDI_APPLICATION = 32512;

        [DllImport("User32.dll", SetLastError = true)]
        public static extern nint LoadIcon(nint hInstance, nint lpIconName);
    }
}
