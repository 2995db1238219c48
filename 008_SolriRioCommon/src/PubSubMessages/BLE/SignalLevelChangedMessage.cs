/*
 * Message carrying a BLE signal update: an integer RSSI and lock distance plus a fractional
 * distance. Each is stored unchanged and can be set again later.
 */
namespace SolriRio.Common.PubSubMessages.BLE
{
    public class SignalLevelChangedMessage
    {
        public int Rssi { get; set; }
        public int LockDistance { get; set; }
        public double Distance { get; set; }

        public SignalLevelChangedMessage(int rssi, int lockDistance, double distance)
        {
            Rssi = rssi;
            LockDistance = lockDistance;
            Distance = distance;
        }
    }
}
