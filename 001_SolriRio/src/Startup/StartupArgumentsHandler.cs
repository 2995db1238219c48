using SolriRio.Modules.Subroutines;
using Microsoft.Extensions.Logging;
using System.ServiceProcess;

namespace SolriRio.Startup
{
    /// <summary>
    /// Handles launch options; the restart-service branch runs before the app decides whether to
    /// close.
    /// </summary>
    class StartupArgumentsHandler
    {
        /// <summary>
        /// Processes the arguments that must be handled before the signle instance check occurs.
        /// </summary>
        /// <returns>True if app should be closed afterwards</returns>
        public static bool HandlePrelaunchArguments(string[] args)
        {
            // Gets executed if app should be ran as an administrator
            if (args.Contains(StartupArguments.RestartService))
            {
                try
                {
                    using (var serviceController = new ServiceController("SolriRio Service"))
                    {
                        // One 5-second budget covers both the stop and the start. If stopping
                        // takes 2000 ms, the start gets the remaining 3000 ms.
                        var timeout = TimeSpan.FromSeconds(5);
                        int startTick = Environment.TickCount;
                        if (serviceController.Status == ServiceControllerStatus.Running)
                        {
                            // Stop is only requested when the service is running; in any other
                            // state it goes straight to Start.
                            serviceController.Stop();
                            serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                            // TickCount is in milliseconds. WaitForStatus throws once the timeout
                            // passes, so the time used here never exceeds the budget.
                            int timeConsumed = Environment.TickCount - startTick;
                            timeout = TimeSpan.FromMilliseconds(timeout.TotalMilliseconds - timeConsumed);
                        }
                        // Start still runs when the service was not running, so the option also
                        // acts as "start service".
                        serviceController.Start();
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                }
                catch (Exception) { }
            }

            // Prevents UI from showing up
            if (args.Contains(StartupArguments.UtilityMode))
                return true;

            // Without the utility-mode option, startup continues even after the service was
            // restarted.
            return false;
        }

        /// <summary>
        /// Processes other arguments available App startup.
        /// </summary>
        internal static void HandleStartupArguments(string[] args)
        {
            // Arguments are joined with no separator, so the log line runs them together.
            App.GetService<ILogger<StartupArgumentsHandler>>()
               .LogInformation("Startup arguments: " + string.Join(String.Empty, args));

            // Shows UI
            if (!args.Contains(StartupArguments.NoWindow))
                App.GetService<ShowMainWindowAfterStartupSubroutine>();

        }

    }
}
