/*
 * Reasons a presence hold stays idle, from a service disconnect to a locked session.
 */
namespace SolriRio.Modules.PresenceHold;

internal enum PresenceHoldIdleReason
{
    ServiceDisconnected,
    SettingsNotRead,
    HoldDisabled,
    NotConsoleSession,
    SessionLocked,
}
