namespace ServiceLibrary.Implementation.Modules.HwVault.Exceptions
{
    internal enum UserAuthorizationFailure
    {
        /// <summary>
        /// This is the zero value, so a default failure reads as Abandoned rather than as a lockout
        /// or an unprovisioned vault.
        /// </summary>
        Abandoned,

        /// <summary>
        /// The vault is in its boot lockout from an unanswered pin challenge. Not tied to the number of retries
        /// </summary>
        BootLocked,

        /// <summary>
        /// Lockout state of the vault. Two options - an incorrect PIN was entered more times than specified
        /// or an internal check of the device has failed
        /// </summary>
        FullLocked,

        /// <summary>
        /// Server provided pin min length - but no access pin has been set up for the device
        /// </summary>
        NotProvisioned,

        PinChangeNotCompleted
    }
}
