/*
 * Captures a window handle, looks up its process id when one is available, and restores the
 * window.
 */
namespace SolriRio.UserActions;

public interface IForegroundWindow
{
    nint Capture();
    int? GetProcessId(nint handle);
    Task<bool> RestoreAsync(nint handle, CancellationToken cancellationToken);
}
