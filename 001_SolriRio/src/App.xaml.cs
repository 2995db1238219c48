using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using SolriRio.Startup;
using SolriRio.ViewModels;
using SolriRio.Views;

namespace SolriRio;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();

        Host = CreateHostBuilder().ConfigureServices(ConfigureViews).Build();

        UnhandledException += App_UnhandledException;
    }

    /// <summary>The windows, pages and dialogs, and what uses them.</summary>
    private static void ConfigureViews(IServiceCollection services)
    {
        services.AddTransient<ShellPage>();
        services.AddTransient<ShellViewModel>();
    }

    private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        GetService<ILogger<App>>().LogError(e.Exception, "Unhandled exception");
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        base.OnLaunched(args);

        // Created hidden; it shows itself on ShowActivateMainWindowMessage.
        MainWindow = new Windows.MainWindow();
        MainWindow.Content = GetService<ShellPage>();

        await Host.StartAsync();
        await StartServicesAsync(Host.Services);

        StartupArgumentsHandler.HandleStartupArguments(Environment.GetCommandLineArgs().Skip(1).ToArray());
    }
}
