/*
 * Answers whether the device with the given Windows device id is currently being worked on.
 */
namespace ServiceLibrary.Implementation.Modules.HwVault;

interface IHwVaultWorkingStatus
{
    bool IsWorking(string windowsDeviceId);
}
