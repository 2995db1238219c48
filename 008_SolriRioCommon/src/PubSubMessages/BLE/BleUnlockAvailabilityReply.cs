/*
 * Answer carrying whether BLE unlock is currently available, as one mutable flag.
 */
namespace SolriRio.Common.PubSubMessages.BLE
{
    public class BleUnlockAvailabilityReply
    {
        public bool IsAvailable { get; set; }

        public BleUnlockAvailabilityReply(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }
    }
}
