/*
 * An immutable pair of a session id and its switch reason.
 */
using Microsoft.Win32;

namespace ServiceLibrary.Implementation.WorkstationSession
{
    public sealed record SessionChange(uint SessionId, SessionSwitchReason Reason);
}
