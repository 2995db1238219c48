/*
 * Takes a session id and a switch reason to notify about.
 */
namespace ServiceLibrary.Implementation.WorkstationSession
{
    public interface ISessionSwitchNotifier
    {
        void Notify(uint sessionId, Microsoft.Win32.SessionSwitchReason reason);
    }
}
