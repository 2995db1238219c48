using System.Threading;

namespace ServiceLibrary.Implementation.ScreenActivation
{
    /// <summary>
    /// Base of the screen activators: the periodic form activates the screen at once and then every
    /// few seconds, until it is stopped or its timeout has passed.
    /// </summary>
    internal abstract class ScreenActivator : IScreenActivator
    {
        private const int ActivationPeriodMs = 5000;
        private readonly object _sync = new object();
        private Timer? _timer;
        private DateTime _periodicUntil;

        public abstract void ActivateScreen();

        public void StartPeriodicScreenActivation(int timeout = 30000)
        {
            lock (_sync)
            {
                _periodicUntil = DateTime.UtcNow.AddMilliseconds(timeout);
                _timer ??= new Timer(_ => OnTimer(), null, 0, ActivationPeriodMs);
            }
        }

        public void StopPeriodicScreenActivation()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void OnTimer()
        {
            if (DateTime.UtcNow >= _periodicUntil)
            {
                StopPeriodicScreenActivation();
                return;
            }
            ActivateScreen();
        }
    }
}
