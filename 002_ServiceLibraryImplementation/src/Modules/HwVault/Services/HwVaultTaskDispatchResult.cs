namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Applied is the zero value, so an unset result reads as success; set the outcome explicitly
    /// on every path. Only AuthenticationRequired asks the client to re-establish the session
    /// rather than wait.
    /// </summary>
    internal enum HwVaultTaskDispatchResult
    {
        /// <summary>
        /// The vault accepted and applied the task
        /// </summary>
        Applied,

        /// <summary>
        /// The vault received the task but refused it - <c>DispatchOutcome.Rejected</c>, such as a WIPE
        /// carrying a set_pin section, or the no-link precondition went stale mid-run
        /// </summary>
        Rejected,

        /// <summary>
        /// No dispatch ran at all: the glance was denied or timed out, or the enforcement fields
        /// were absent (older service than the client)
        /// </summary>
        Skipped,

        /// <summary>
        /// The batch ended in <c>AuthenticationRequired</c>: the vault refused a lock-gated command (no
        /// session, or the pin-change window expired). Distinct from <see cref="Skipped"/> (glance denied
        /// or timed out) and <see cref="Rejected"/> (a policy refusal) — the client re-establishes the
        /// session instead of waiting for the next periodic cycle to retry
        /// </summary>
        AuthenticationRequired,
    }
}
