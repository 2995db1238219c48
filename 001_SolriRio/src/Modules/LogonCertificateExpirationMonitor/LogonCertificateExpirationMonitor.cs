/*
 * Declares an internal class with only an empty parameterless constructor and no other members.
 */
namespace SolriRio.Modules.LogonCertificateExpirationMonitor
{
    internal class LogonCertificateExpirationMonitor
    {
        public LogonCertificateExpirationMonitor()
        {
        }
    }
}
