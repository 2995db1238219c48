namespace ServiceLibrary.Implementation.Modules.HwVault.PresenceHold
{
    /// <summary>
    /// Why a hold is not running, in order of how commonly a user can fix it. The coordinator simply is
    /// not started otherwise, so none of these ever reach the device. Two conditions - a seam vault
    /// paired away from a dongle warranted a refusal too and does not, as the vault must be told of its
    /// teardown rather than left outside the range
    /// </summary>
    internal enum PresenceHoldRefusal
    {
        /// <summary>
        /// The hold setting is off: the short disconnect alarm is not wanted at all
        /// </summary>
        HoldDisabled,

        /// <summary>
        /// The vault's proximity lock is off, so there is no timeout to hold inside
        /// </summary>
        ProximityLockDisabled,

        /// <summary>
        /// No remembered vault and nothing connectable advertising over the dongle
        /// </summary>
        NoTrackedVault,

        /// <summary>
        /// The workstation is at the lock screen, where nobody is there to take the short timer off
        /// </summary>
        SessionLocked,
    }
}
