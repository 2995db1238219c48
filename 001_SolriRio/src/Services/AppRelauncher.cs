/*
 * Restarts the app in two steps that the caller runs in order. TryStartNewInstance launches the
 * current executable again through the shell and reports failure as false, logging it rather than
 * throwing. ExitCurrentInstance then ends this process.
 */
using SolriRio.Contracts.Services;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace SolriRio.Services;

/// <summary>
/// Перезапуск самого приложения.
/// </summary>
/// <remarks>
/// Manages app restart.
/// </remarks>
public sealed class AppRelauncher : IAppRelauncher
{
    private readonly ILogger<AppRelauncher> _logger;

    public AppRelauncher(ILogger<AppRelauncher> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool TryStartNewInstance()
    {
        var executablePath = Environment.ProcessPath;
        // ProcessPath can be null when the runtime cannot determine it; nothing is started then.
        if (executablePath is null)
        {
            _logger.LogError("The app could not be restarted: its executable path is unknown.");
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo(executablePath) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The app could not be restarted from {Path}.", executablePath);
            return false;
        }
    }

    public void ExitCurrentInstance()
    {
        // Kill ends the process at once, skipping normal shutdown.
        Process.GetCurrentProcess().Kill();
    }
}
