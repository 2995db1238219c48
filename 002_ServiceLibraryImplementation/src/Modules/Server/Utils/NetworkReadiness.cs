using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;

namespace ServiceLibrary.Implementation.Modules.Server.Utils
{
    internal static class NetworkReadiness
    {
        const int Attempts = 10;
        static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Waits until <paramref name="host"/> resolves, trying for about 30 s (the service may start
        /// before the network); false when it never did.
        /// </summary>
        public static async Task<bool> WaitForDnsReadyAsync(string host, ILogger log)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await Dns.GetHostAddressesAsync(host);
                    return true;
                }
                catch (SocketException ex) when (attempt < Attempts)
                {
                    log.LogDebug("Server host {Host} does not resolve yet ({Error}), attempt {Attempt}", host, ex.SocketErrorCode, attempt);
                    await Task.Delay(RetryDelay);
                }
                catch (SocketException ex)
                {
                    log.LogWarning("Server host {Host} did not resolve: {Error}", host, ex.SocketErrorCode);
                    return false;
                }
            }
        }
    }
}
