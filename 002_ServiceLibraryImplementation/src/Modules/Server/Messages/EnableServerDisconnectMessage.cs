/*
 * Carries a single flag, fixed at construction, that says whether the server should be
 * disconnected immediately.
 */
namespace ServiceLibrary.Implementation.Modules.Server.Messages;

internal class EnableServerDisconnectMessage
{
    public bool HasToDisconnectServer { get; }

    public EnableServerDisconnectMessage(bool disconnectServerImmediately) //immediately or not
    {
        HasToDisconnectServer = disconnectServerImmediately;
    }
}
