using Meta.Lib.Modules.PubSub;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using SolriRio.Modules.Subroutines.Messages;
using SolriRio.Startup;

namespace SolriRio;

/// <summary>
/// The app's own entry (the XAML-generated Main is disabled): the prelaunch options, then one
/// instance; a second start brings the first one's window forward.
/// </summary>
public static class Program
{
    private const string InstanceKey = "SolriRio";

    [STAThread]
    private static int Main(string[] args)
    {
        if (StartupArgumentsHandler.HandlePrelaunchArguments(args))
            return 0;

        WinRT.ComWrappersSupport.InitializeComWrappers();

        var mainInstance = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (!mainInstance.IsCurrent)
        {
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // Off the STA thread: a blocking wait there would stall the redirection.
            Task.Run(() => mainInstance.RedirectActivationToAsync(activation).AsTask()).Wait();
            return 0;
        }

        mainInstance.Activated += (_, _) => _ = App.GetService<IMetaPubSub>().Publish(new ShowActivateMainWindowMessage());

        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });

        return 0;
    }
}
