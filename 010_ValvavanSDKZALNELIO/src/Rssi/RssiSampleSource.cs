/*
 * Tells whether a signal-strength sample came from a notification or an explicit read.
 */
namespace Valvavan.SDK.ZALNELIO.Rssi;

public enum RssiSampleSource
{
    Notification = 0,

    Read         = 1
}
