namespace SolriRio.Startup;

/// <summary>Command-line switches of the desktop client.</summary>
public static class StartupArguments
{
    /// <summary>Restart the service, before the single-instance check.</summary>
    public const string RestartService = "--restart-service";

    /// <summary>Do the prelaunch work only and exit without UI.</summary>
    public const string UtilityMode = "--utility";

    /// <summary>Start without showing the main window.</summary>
    public const string NoWindow = "--no-window";
}
