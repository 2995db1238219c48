using System.Runtime.InteropServices;

namespace SolriRio.UserActions;

/// <summary>The Win32 foreground window.</summary>
public sealed class ForegroundWindow : IForegroundWindow
{
    private const int SwRestore = 9;

    /// <summary>How long a restore waits for Windows to hand the window the foreground.</summary>
    private static readonly TimeSpan RestoreWait = TimeSpan.FromMilliseconds(500);

    public nint Capture() => GetForegroundWindow();

    public int? GetProcessId(nint handle) =>
        handle != 0 && GetWindowThreadProcessId(handle, out uint processId) != 0 && processId != 0
            ? (int)processId
            : null;

    /// <summary>
    /// False when the window is gone or Windows does not make it the foreground window in time.
    /// </summary>
    public async Task<bool> RestoreAsync(nint handle, CancellationToken cancellationToken)
    {
        if (handle == 0 || !IsWindow(handle))
            return false;

        if (IsIconic(handle))
            ShowWindow(handle, SwRestore);
        SetForegroundWindow(handle);

        var deadline = DateTime.UtcNow + RestoreWait;
        while (GetForegroundWindow() != handle)
        {
            if (DateTime.UtcNow >= deadline)
                return false;
            await Task.Delay(50, cancellationToken);
        }

        return true;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);
}
