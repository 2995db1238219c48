/*
 * Builds and runs a generic host as a Windows service; the builder registers the service name, a
 * session-aware lifetime when running under the service control manager, the service library, the
 * background worker and Event Log logger options.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Logging.EventLog;
using ServiceLibrary.Implementation;

namespace SolriRio.Service
{
    public class Program
    {
        static void Main(string[] args)
        {
            var host = CreateBuilder(args).Build();
            // Run blocks until the host shuts down.
            host.Run();
        }

        /// <summary>The service's host with every registration; Main builds and runs it.</summary>
        public static HostApplicationBuilder CreateBuilder(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);

            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "SolriRio Service";
            });

            // When started outside the service control manager, such as from a console, this is
            // false, so the session-aware lifetime is not registered.
            if (WindowsServiceHelpers.IsWindowsService())
            {
                // Replace the default IHostLifetime, WindowsServiceLifetime,
                // with a session-aware subclass.
                builder.Services.AddSingleton<IHostLifetime, SessionAwareWindowsServiceLifetime>();
            }

            // your services
            builder
                .Services
                .AddServiceLibrary();

            builder
                .Services
                .AddHostedService<WindowsBackgroundService>();

            // Binds EventLogSettings from the logging configuration to the Event Log provider, so
            // its options can be set in configuration.
            LoggerProviderOptions.RegisterProviderOptions
                <EventLogSettings, EventLogLoggerProvider>(builder.Services);

            return builder;
        }
    }
}
