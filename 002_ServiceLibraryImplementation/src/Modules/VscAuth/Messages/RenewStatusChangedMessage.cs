/*
 * Reports a user's renewal status as an enumerated value with accompanying text. All three fields
 * can be set after construction.
 */
using ServiceLibrary.Implementation.Modules.VscAuth.Enums;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages
{
    internal sealed class RenewStatusChangedMessage
    {
        public string Username { get; set; }
        public VscRenewStatus Status { get; set; }
        public string Message { get; set; }

        public RenewStatusChangedMessage(string username, VscRenewStatus status, string message)
        {
            Username = username;
            Status = status;
            Message = message;
        }
    }
}
