namespace ServiceLibrary.Implementation.Modules.VscAuth.Enums
{
    // Values must be synchronized with the values of the enum VscProvisioningErrorCode from the file VscmModule.txt
    internal enum VscProvisioningErrorCode
    {
        /// <summary>
        /// Ok is zero, so an unset code reads as success.
        /// </summary>
        Ok = 0,
        VscLimitReached = 1,
        CertEnrollmentFailed = 2,
        ProcedureTimedOut = 3,
        InvalidUsername = 4,
        UnexpectedRebootRequested = 5,
        CredentialsSaveFailed = 6,
        InvalidToken = 7,
        TpmNotInstalled = 8,
        TpmNotActivated = 9,
        TpmNotEnabled = 10,
        TpmNotOwned = 11,
        AlreadyProvisioned = 12,
        TpmUnsupportedSpecification = 13,
        GettingConfigurations = 14,
        MobileDoesntResponse = 15,
        VscOperationFailed = 16,
        /// <summary>
        /// UnknownError sits at 100, leaving 17 through 99 free for new codes without renumbering.
        /// </summary>
        UnknownError = 100
    }
}
