namespace ServiceLibrary.Implementation.Modules.BLE
{
    enum BleCommandErrorCodes : uint
    {
        /// <summary>
        /// Zero is the unknown error, so an unset value reads as a failure and never as a specific
        /// cause.
        /// </summary>
        UnknownError = 0,
        PCUnlockFailure = 1,
        UpdateOfflineCodeFailure = 2,
        NotReady = 3,      // BLE service received a command that it does not have permissions to perform yet
        PcLockFailure = 4, // Lock workstation failed regardless of the reason
        LogonNotCompleted = 5,    // Unlock certificate logon was still pending after every automatic readiness check
        PasswordlessNotEnrolled = 6, // Passwordless unlock requested, but this Windows user is not enrolled
    }
}
