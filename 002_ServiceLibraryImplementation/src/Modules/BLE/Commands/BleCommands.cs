/*
 * Identifies a BLE command by a one-byte code; codes 1 to 4 cover the two unlock kinds, the
 * offline code update and the lock.
 */
namespace ServiceLibrary.Implementation.Modules.BLE.Commands
{
    enum BleCommands : byte
    {
        PcUnlockWithPassword = 1,
        PcUnlockWithVsc = 2,
        UpdateOfflineCodes = 3,
        PcLock = 4,
        RssiUpdate = 100, // No longer in use
    }
}
