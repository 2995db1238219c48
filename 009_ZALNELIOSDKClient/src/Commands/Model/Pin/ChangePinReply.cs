/*
 * Wraps the control reply from a CHANGE_PIN exchange, copying its success flag and status byte
 * once at construction.
 */
using ZALNELIO.SDK.Client.Control;

namespace ZALNELIO.SDK.Client.Commands.Model.Pin
{
    /// <summary>
    /// Result of a CHANGE_PIN request.
    /// </summary>
    public sealed class ChangePinReply
    {
        public bool IsSuccess
        {
            get;
        }

        public byte Status
        {
            get;
        }

        public ChangePinReply(ControlReply r)
        {
            IsSuccess = r.IsSuccess;
            // Status is copied whether or not the reply succeeded.
            Status = r.Status;
        }
    }
}
