namespace ServiceLibrary.Implementation.Modules.HwVault.PresenceHold
{
    /// <summary>
    /// Reads the proximity setting the vault's proximity lock is armed on. The hold holds no value of
    /// its own: a grace period separate from the setting invites the two to disagree, and a disabled
    /// timeout never arms the lock at all
    /// </summary>
    internal interface IInactivityTimeoutReader
    {
        /// <summary>
        /// The timeout in seconds, matching the proximity lock's waitSeconds parameter. Null when the
        /// setting is disabled
        /// </summary>
        int? ReadSeconds();
    }
}
