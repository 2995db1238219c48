using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.ServerCommunication
{
    // Whether the server host name resolves at all, answered without connecting to that server
    internal interface IServerHostReadinessProbe
    {
        /// <summary>
        /// Returns true also when no host can be judged, so false always means a name lookup
        /// actually failed.
        /// </summary>
        Task<bool> IsServerHostResolvableAsync(CancellationToken cancellationToken);
    }

    internal sealed class ServerHostReadinessProbe : IServerHostReadinessProbe
    {
        private readonly IServerAddressProvider _serverAddressProvider;
        private readonly ILogger<ServerHostReadinessProbe> _logger;

        public ServerHostReadinessProbe(IServerAddressProvider serverAddressProvider, ILogger<ServerHostReadinessProbe> logger)
        {
            _serverAddressProvider = serverAddressProvider ?? throw new ArgumentNullException(nameof(serverAddressProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Only name resolution is tried; a true result says nothing about whether the server
        /// accepts connections.
        /// </summary>
        public async Task<bool> IsServerHostResolvableAsync(CancellationToken cancellationToken)
        {
            // No parseable address to judge - let the caller go ahead anyway
            if (!Uri.TryCreate(_serverAddressProvider.Address, UriKind.Absolute, out var serverUri) || string.IsNullOrEmpty(serverUri.Host))
            {
                return true;
            }

            // Only SocketException is mapped to false; cancellation and other lookup errors
            // propagate to the caller.
            try
            {
                // The resolved addresses are discarded: success of the lookup is the whole answer.
                await Dns.GetHostAddressesAsync(serverUri.Host, cancellationToken);
                return true;
            }
            catch (SocketException ex)
            {
                // No cached nor received answer: the application was started ahead of the
                // network and the server host does not resolve at all yet
                _logger.LogDebug("Server host {Host} does not resolve yet: {Error}", serverUri.Host, ex.SocketErrorCode);
                return false;
            }
        }
    }
}
