/*
 * Result of a server address change. Failure is a nullable ServerFailure, and NewServerAddress
 * falls back to an empty string when the constructor argument is omitted.
 */
using SolriRio.Common.Enums;

namespace SolriRio.Common.PubSubMessages.Server.Messages
{
    public class ChangeServerAddressMessageReply
    {
        public ServerFailure? Failure { get; set; }
        public string NewServerAddress { get; set; }

        public ChangeServerAddressMessageReply(ServerFailure? failure, string newServerAddress = "")
        {
            NewServerAddress = newServerAddress;
            Failure = failure;
        }
    }
}
