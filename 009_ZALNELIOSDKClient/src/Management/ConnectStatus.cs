/*
 * Reports a connect attempt as connected, unknown device, failed, or one of seven skip reasons.
 */
namespace ZALNELIO.SDK.Client.Management;

public enum ConnectStatus
{
    Connected,
    UnknownDevice,
    SkippedNoAddress,
    SkippedAlreadyConnected,
    SkippedNotAvailable,
    SkippedOutOfBudget,
    SkippedRetired,
    SkippedDetached,
    SkippedLinkLossGrace,
    Failed
}
