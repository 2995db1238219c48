/*
 * Asks the service side of a pub/sub pipe for presence-hold settings and for whether presence
 * should currently be held. Each call sends a new empty request message and waits up to five
 * seconds for the typed reply.
 */
using SolriRio.Common.PubSubMessages.HwVault;
using Meta.Lib.Modules.PubSubPipe;
using System;
using System.Threading.Tasks;

namespace SolriRio.Modules.PresenceHold
{
    internal sealed class PipePresenceHoldServiceClient : IPresenceHoldServiceClient
    {
        /// <summary>
        /// Passed as the wait limit to every request this client makes.
        /// </summary>
        private const int ResponseTimeoutMs = 5000;

        private readonly IPubSubPipeClient _pubSubPipeClient;

        public PipePresenceHoldServiceClient(IPubSubPipeClient pubSubPipeClient)
        {
            _pubSubPipeClient = pubSubPipeClient ?? throw new ArgumentNullException(nameof(pubSubPipeClient));
        }

        public Task<GetPresenceHoldSettingsReply> GetSettingsAsync()
        {
            return _pubSubPipeClient.ProcessOnServer<
                GetPresenceHoldSettingsMessage,
                GetPresenceHoldSettingsReply>(new GetPresenceHoldSettingsMessage(), ResponseTimeoutMs);
        }

        public async Task<bool> ShouldHoldAsync()
        {
            ShouldHoldPresenceReply reply = await _pubSubPipeClient.ProcessOnServer<
                ShouldHoldPresenceMessage,
                ShouldHoldPresenceReply>(new ShouldHoldPresenceMessage(), ResponseTimeoutMs);
            // Only the Hold flag of the reply is returned.
            return reply.Hold;
        }
    }
}
