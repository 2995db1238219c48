/*
 * Reply to a connection attempt. It holds the server connection id, a nullable ServerFailure, and
 * a version compatibility status string that defaults to empty when not passed. All three stay
 * settable after construction.
 */
using SolriRio.Common.Enums;

namespace SolriRio.Common.PubSubMessages.Server.Messages
{
    public class ConnectToServerMessageReply
    {
        public string ServerConnectionId { get; set; }

        public ServerFailure? Failure { get; set; }

        public string VersionCompatibilityStatus { get; set; }

        public ConnectToServerMessageReply(string serverConnectionId, ServerFailure? failure, string versionCompatibilityStatus = "")
        {
            ServerConnectionId = serverConnectionId;
            Failure = failure;
            VersionCompatibilityStatus = versionCompatibilityStatus;
        }
    }
}
