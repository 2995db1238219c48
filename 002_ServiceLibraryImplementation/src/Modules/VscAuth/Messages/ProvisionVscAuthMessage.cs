/*
 * Carries the data for provisioning VSC authentication for one device: the certificate template
 * and configuration, CSP, user, domain, device names and a token. All properties are get-only and
 * are set only in the constructor.
 */
namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages
{
    // This message is being sent by the currently logged in agent to provision VSC Auth for a new mobile device.
    internal sealed class ProvisionVscAuthMessage
    {
        public string MobileDeviceId { get; }
        /// <summary>
        /// The template id and the configuration have the same shape as the parameters
        /// EnrollCertificateProc.Run sends in its EnrollCertificateMessage.
        /// </summary>
        public string CertificateTemplateId { get; }
        public string CertificateConfig { get; }
        public string CspName { get; }
        public string UserName { get; }
        public string DomainName { get; }
        public string MobileDeviceName { get; }
        public string PhysicalMobileDeviceId { get; }
        public string Token { get; }

        /// <summary>
        /// Stores each argument unchanged, with no null or format checks.
        /// </summary>
        public ProvisionVscAuthMessage(string mobileDeviceId, string certificateTemplateId, string certificateConfig,
            string cspName, string userName, string domainName,
            string mobileDeviceName, string physicalMobileDeviceId, string token)
        {
            MobileDeviceId = mobileDeviceId;
            CertificateTemplateId = certificateTemplateId;
            CertificateConfig = certificateConfig;
            CspName = cspName;
            UserName = userName;
            DomainName = domainName;
            MobileDeviceName = mobileDeviceName;
            PhysicalMobileDeviceId = physicalMobileDeviceId;
            Token = token;
        }
    }
}
