using System;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Core.Modules.HwVault;

namespace SolriRio.Core.Modules.ServiceProxy
{
    /// <summary>
    /// The service connection as the desktop's start and flows see it, over the service channel.
    /// </summary>
    public sealed class PipeServiceProxy : IServiceProxy
    {
        /// <summary>
        /// How long the start waits for the service; a service that comes later is still connected by
        /// the channel, which then publishes ConnectionServiceChangedMessage.
        /// </summary>
        private static readonly TimeSpan FirstConnectionWait = TimeSpan.FromSeconds(5);

        private readonly IValvavanServiceChannel _channel;

        public PipeServiceProxy(IValvavanServiceChannel channel)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        }

        public bool IsConnected => _channel.IsPipeConnected;

        public async Task InitializeAsync()
        {
            using var wait = new CancellationTokenSource(FirstConnectionWait);
            try
            {
                await _channel.ConnectAsync(wait.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
