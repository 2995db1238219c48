namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// A pre-run failure has no workflow result to carry, yet each one still produces a corpse so
    /// the desktop stops waiting. DeviceNotFound is the zero value.
    /// </summary>
    internal enum HwVaultPreRunFailure
    {
        /// <summary>
        /// The icon was clicked without a device in the service's scan list. Tells the corpse that the
        /// vault was not found, rather than leaving it on the opening "Attempting to connect" screen to
        /// spin out at the scanner's timeout
        /// </summary>
        DeviceNotFound,

        /// <summary>
        /// Neither transport came up for the connection attempt. Tells the corpse, so it appears at once
        /// instead of spinning out at a timeout while an attempt that can no longer succeed keeps
        /// occupying the client's busy guard
        /// </summary>
        NoLink,

        /// <summary>
        /// The prerun described itself as failed with nothing more specific to report. Still an ended
        /// attempt, so the corpse appears rather than leaving the desktop waiting on a success that is
        /// not coming
        /// </summary>
        Failed,
    }
}
