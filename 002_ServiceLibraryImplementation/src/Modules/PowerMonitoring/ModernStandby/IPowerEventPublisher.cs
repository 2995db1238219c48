/*
 * Pairs a Publish call with a PowerEventReceived event that carries a PowerBroadcastStatus value.
 */
namespace ServiceLibrary.Implementation.Modules.PowerMonitoring.ModernStandby
{
    public interface IPowerEventPublisher
    {
        event System.Action<PowerBroadcastStatus> PowerEventReceived;
        void Publish(PowerBroadcastStatus status);
    }
}
