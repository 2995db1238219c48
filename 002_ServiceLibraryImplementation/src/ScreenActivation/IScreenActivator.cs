/*
 * Wakes the screen once on demand, or periodically between a start call and its matching stop
 * call.
 */
namespace ServiceLibrary.Implementation.ScreenActivation
{
    internal interface IScreenActivator
    {
        void ActivateScreen();

        void StartPeriodicScreenActivation(int timeout = 30000);

        void StopPeriodicScreenActivation();
    }
}
