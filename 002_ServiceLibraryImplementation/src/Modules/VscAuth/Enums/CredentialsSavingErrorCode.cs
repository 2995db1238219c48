namespace ServiceLibrary.Implementation.Modules.VscAuth.Enums
{
    // Values must be synchronized with the values of the enum vscmConfigurations.credentialsSavingErrorCode from the file vscModule.txt
    internal enum CredentialsSavingErrorCode
    {
        /// <summary>
        /// Ok is zero, so an unset code reads as success.
        /// </summary>
        Ok = 0,
        ServiceUnavailable = 1,
        SaveOperationTimeout = 2,
        UnknownError = 3
    }
}
