/*
 * Field-less request message; its type alone asks for the BLE connection state.
 */
namespace SolriRio.Common.PubSubMessages.BLE
{
    public class GetBleConnectionStateMessage
    {
        public GetBleConnectionStateMessage()
        {
        }
    }
}
