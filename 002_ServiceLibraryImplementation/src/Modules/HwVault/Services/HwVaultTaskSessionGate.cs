namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Passed is the zero value, so a default gate lets dispatch run. Every other member means the
    /// glance is already released or was never granted.
    /// </summary>
    internal enum HwVaultTaskSessionGate
    {
        /// <summary>
        /// A session exists - the dispatch may run
        /// </summary>
        Passed,

        /// <summary>
        /// The vault refused a lock-gated command - no session, or the expiry window lapsed. The glance
        /// has already been released; the caller must close the seam and reconnect
        /// </summary>
        AuthenticationRequired,

        /// <summary>
        /// The session check itself failed - transport error or firmware reject. The glance is released;
        /// the periodic cycle will retry
        /// </summary>
        Failed,

        /// <summary>
        /// The user declined or missed the in-pairing PIN check - the glance timed out or was denied.
        /// Carries the timed-out/denied distinction the probe otherwise collapses, so the corpse can say
        /// the user's glance lapsed instead of reporting the vault as uncommunicable. The periodic cycle
        /// will retry
        /// </summary>
        PinChangeRequired,
    }
}
