namespace ServiceLibrary.Implementation.Modules.VscAuth.Enums
{
    // Values must be synchronized with the values of the enum VSCStartRenewStatusEvent from the file vscMasterModule.txt
    internal enum VscRenewStatus
    {
        /// <summary>
        /// Zero is NotRunning, so an unset status reads as idle.
        /// </summary>
        NotRunning = 0,
        RequestingCertificate = 1,
        Finished = 2,
        Failed = 3
    }
}
