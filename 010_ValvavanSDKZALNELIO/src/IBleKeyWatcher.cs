/*
 * Raises device availability change events, started and stopped by explicit calls.
 */
namespace Valvavan.SDK.ZALNELIO
{
    public interface IBleKeyWatcher : IDisposable
    {
        event EventHandler<BleKeyAvailabilityChangedEventArgs>? AvailabilityChanged;

        void Start();

        void Stop();
    }
}
