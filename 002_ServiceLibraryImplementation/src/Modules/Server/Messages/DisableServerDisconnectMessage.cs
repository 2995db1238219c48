/*
 * Has no data, so the message type alone is its whole meaning.
 */
namespace ServiceLibrary.Implementation.Modules.Server.Messages;

internal class DisableServerDisconnectMessage
{
    public DisableServerDisconnectMessage() { }
}
