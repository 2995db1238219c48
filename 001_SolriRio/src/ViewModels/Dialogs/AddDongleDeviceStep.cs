/*
 * Steps of adding a dongle device, including the pool-full and failed outcomes.
 */
namespace SolriRio.ViewModels.Dialogs;

public enum AddDongleDeviceStep
{
    Checking,
    PoolFull,
    Scanning,
    Pairing,
    Paired,
    Failed,
}
