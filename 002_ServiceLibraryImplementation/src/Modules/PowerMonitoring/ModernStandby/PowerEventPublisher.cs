/*
 * Relays each PowerBroadcastStatus passed to Publish to every PowerEventReceived subscriber;
 * Publish does nothing when no handler is attached.
 */
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.PowerMonitoring.ModernStandby;

public sealed class PowerEventPublisher : IPowerEventPublisher
{
    public event Action<PowerBroadcastStatus> PowerEventReceived;

    public void Publish(PowerBroadcastStatus status)
    {
        PowerEventReceived?.Invoke(status);
    }
}
