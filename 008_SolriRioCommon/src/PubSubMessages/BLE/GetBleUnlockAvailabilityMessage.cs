/*
 * Field-less request message; its type alone asks for the BLE unlock availability.
 */
namespace SolriRio.Common.PubSubMessages.BLE
{
    public class GetBleUnlockAvailabilityMessage
    {
        public GetBleUnlockAvailabilityMessage()
        {
        }
    }
}
