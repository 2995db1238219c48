/*
 * Records whether an RSSI sample came from a notification or a read.
 */
namespace ZALNELIO.SDK.Client.Rssi;

public enum RssiSampleSource
{
    Notification,
    Read
}
