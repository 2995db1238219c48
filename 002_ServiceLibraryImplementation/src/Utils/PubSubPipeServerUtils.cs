/*
 * Starts the pub/sub pipe server under the given pipe name and logs whether it opened.
 */
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Utils
{
    internal static class PubSubPipeServerUtils
    {
        /// <summary>Opens the pipe that joins the desktop clients to the service's bus.</summary>
        public static void InitializePubSubServer(IPubSubPipeServer pubSubPipeServer, string pipeName, ILogger logger)
        {
            try
            {
                pubSubPipeServer.StartServer(pipeName);
                logger.LogInformation("Pub/sub pipe {PipeName} is open.", pipeName);
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed, so the caller goes on without an open pipe
                // and gets no exception.
                logger.LogError(ex, "Failed to open the pub/sub pipe {PipeName}.", pipeName);
            }
        }
    }
}
