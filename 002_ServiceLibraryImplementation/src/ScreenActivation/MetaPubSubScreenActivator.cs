/*
 * Requests screen activation by publishing an ActivateScreenRequestMessage through the injected
 * pub/sub hub without waiting for delivery. A publish failure ends in a debug log entry instead of
 * reaching the caller.
 */
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.ScreenActivation
{
    /// <summary>
    /// <see cref="IScreenActivator"/> implementation that raises the lock screen
    /// curtain by publishing <see cref="ActivateScreenRequestMessage"/> over
    /// Meta.PubSub.
    /// </summary>
    internal sealed class MetaPubSubScreenActivator : ScreenActivator
    {
        private readonly IMetaPubSub _metaPubSub;
        private readonly ILogger<MetaPubSubScreenActivator> _log;

        public MetaPubSubScreenActivator(IMetaPubSub metaPubSub, ILogger<MetaPubSubScreenActivator> log)
        {
            _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public override void ActivateScreen()
        {
            // The returned task is not awaited, so ActivateScreen returns at once and any failure
            // is handled inside PublishAsync.
            PublishAsync();
        }

        private async Task PublishAsync()
        {
            try
            {
                await MetaPubSubUtils.SafePublish(
                    _metaPubSub,
                    new ActivateScreenRequestMessage(),
                    _log);
            }
            catch (Exception ex)
            {
                // The exception is logged at debug level and not rethrown, since no caller awaits
                // this task to observe it.
                _log.LogDebug(ex, "ActivateScreenRequest publish failed.");
            }
        }
    }
}
