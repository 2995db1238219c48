/*
 * Shared constant naming the pipe server, so every side uses one string.
 */
namespace SolriRio.Common
{
    public static class Defines
    {
        public const string PIPE_SERVER_NAME = "SolriRioServicePipe";
    }
}
