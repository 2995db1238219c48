/*
 * Publishes the same message through pub/sub at a fixed interval between Start and Stop, using a
 * repeating System.Timers.Timer. Dispose releases the timer.
 */
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using System;
using System.Timers;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal class ProgressNotifier<T> : IDisposable
    {
        private readonly IMetaPubSub _metaPubSub;
        private readonly T _progressMessage;
        private readonly System.Timers.Timer _notifyTimer;

        public ProgressNotifier(int intervalMs, IMetaPubSub messenger, T progressMessage)
        {
            _metaPubSub = messenger;
            _progressMessage = progressMessage;

            // Zero or negative intervals are rejected, because the Timer's Interval has to be
            // positive.
            if (intervalMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(intervalMs));

            _notifyTimer = new System.Timers.Timer
            {
                AutoReset = true,
                Interval = intervalMs
            };
            _notifyTimer.Elapsed += NotifyTimer_Elapsed;
        }

        /// <summary>
        /// Elapsed is raised on a thread pool thread. With AutoReset, the next tick doesn't wait
        /// for the previous publish to finish.
        /// </summary>
        private async void NotifyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            await MetaPubSubUtils.SafePublish(_metaPubSub, _progressMessage);
        }

        public void Start()
        {
            _notifyTimer.Start();
        }

        public void Stop()
        {
            _notifyTimer.Stop();
        }

        public void Dispose()
        {
            _notifyTimer.Dispose();
        }
    }
}
