/*
 * Logs the entry assembly version, the runtime version and the OS version when the module is
 * constructed, and again whenever a SystemResumeMessage arrives through the pub/sub hub. The
 * resume handler is wrapped by MetaPubSubUtils.GetSafeAsyncHandler together with the logger.
 * _logger is assigned first because LogAssemblyVersion runs at the end of the constructor.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.PowerMonitoring.Messages;

namespace ServiceLibrary.Implementation.Modules.AssemblyVersionLogger
{
    public sealed class AssemblyVersionLoggerModule
    {
        private readonly ILogger<AssemblyVersionLoggerModule> _logger;

        public AssemblyVersionLoggerModule(IMetaPubSub metaPubSub,
                                           ILogger<AssemblyVersionLoggerModule> logger)
        {
            _logger = logger;
            metaPubSub.Subscribe<SystemResumeMessage>(
                MetaPubSubUtils.GetSafeAsyncHandler<SystemResumeMessage>(OnSystemResumed, logger));

            LogAssemblyVersion();
        }

        private Task OnSystemResumed(SystemResumeMessage message)
        {
            LogAssemblyVersion();
            return Task.CompletedTask;
        }

        private void LogAssemblyVersion()
        {
            // GetEntryAssembly can return null, so the ?. chain logs an empty version instead of
            // throwing.
            _logger.LogInformation($"App version: {Assembly.GetEntryAssembly()?.GetName()?.Version}");
            _logger.LogInformation($"Version: {Environment.Version}");
            _logger.LogInformation($"OS: {Environment.OSVersion}");
        }
    }
}
