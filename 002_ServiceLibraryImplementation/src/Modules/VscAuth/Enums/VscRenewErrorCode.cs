/*
 * Result codes for a Vsc certificate renewal, with Ok at zero.
 */
namespace ServiceLibrary.Implementation.Modules.VscAuth.Enums
{
    internal enum VscRenewErrorCode
    {
        Ok = 0,
        NotEnrolled = 1,
        CertEnrollmentFailed = 2,
        ProcedureTimedOut = 3,
        InvalidUsername = 4,
        InvalidToken = 5,
        GettingConfigurations = 6,
        MobileDoesntResponse = 7,
        /// <summary>
        /// Sits at 100, set apart from the specific codes 1 to 7.
        /// </summary>
        UkwnownError = 100
    }
}
