using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolriRio.Service
{
    public sealed class WindowsBackgroundService : BackgroundService
    {
        private IServiceProvider _serviceProvider;
        private ILogger<WindowsBackgroundService> _logger;

        public WindowsBackgroundService(IServiceProvider serviceProvider, ILogger<WindowsBackgroundService> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        /// <summary>
        /// Nothing here awaits, so the whole build runs synchronously inside StartAsync, and host
        /// start-up waits until Build returns.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                ValvavanServiceBuilder service = new ValvavanServiceBuilder(_serviceProvider);
                service.PreBuild();
                service.Build();
            }
            catch (OperationCanceledException)
            {
                // Shutdown signalled while building — not an error.
            }
            catch (Exception ex)
            {
                // Log instead of rethrowing: this runs on a background task with no
                // awaiter, so an unhandled throw here would go unnoticed.
                _logger.LogError(ex, "{Message}", ex.Message);
                // Ends the process at once with code 1, so the service stops as failed and does
                // not keep running without the library.
                Environment.Exit(1);
            }

            // Once the build has succeeded, the library does its work on its own. This task
            // completes straight away, and the host keeps running until it is stopped.
            return Task.CompletedTask;
        }
    }
}
