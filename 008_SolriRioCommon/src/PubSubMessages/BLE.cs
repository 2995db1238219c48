/*
 * Two plain message classes, each holding one public, settable value given to its constructor: a
 * boolean flag and an integer level.
 */
namespace SolriRio.Common.PubSubMessages
{
    namespace BLE
    {
        public class IsConnectedByBluetoothMessage
        {
            public bool IsStartedAdvertising { get; set; }
            public IsConnectedByBluetoothMessage(bool isStartedAdvertising)
            {
                IsStartedAdvertising = isStartedAdvertising;
            }
        }

        public class SignalLevelMessage
        {
            /// <summary>
            /// No range check is made, so any int, including negative values, is stored as given.
            /// </summary>
            public int Level { get; set; }
            public SignalLevelMessage(int level)
            {
                Level = level;
            }
        }
    }
}
