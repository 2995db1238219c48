/*
 * Sealed parameterless request whose type alone asks to activate the screen.
 */
namespace SolriRio.Common.PubSubMessages.ServiceProperties
{
    public sealed class ActivateScreenRequestMessage
    {
        public ActivateScreenRequestMessage()
        {
        }
    }
}
