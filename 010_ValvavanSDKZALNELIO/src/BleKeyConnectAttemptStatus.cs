/*
 * Lists connect attempt outcomes: connected, unknown device, three kinds of skip, or failed.
 */
namespace Valvavan.SDK.ZALNELIO
{
    public enum BleKeyConnectAttemptStatus
    {
        Connected = 0,
        UnknownDevice = 1,
        SkippedNoAddress = 2,
        SkippedAlreadyConnected = 3,
        SkippedNotAvailable = 4,
        Failed = 5,
    }
}
