/*
 * Message reporting a change in whether BLE unlock is available, held in one mutable flag.
 */
namespace SolriRio.Common.PubSubMessages.BLE
{
    public class BleUnlockAvailabilityChangedMessage
    {
        public bool IsAvailable { get; set; }

        public BleUnlockAvailabilityChangedMessage(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }
    }
}
