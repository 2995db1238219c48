/*
 * Immutable request to enroll a certificate for a user. It names the cryptographic service
 * provider, the reader, the PIN, a certificate template id and a configuration string. All six
 * arguments are stored as given, without validation.
 */
namespace SolriRio.Common.PubSubMessages.VscAuth
{
    public sealed class EnrollCertificateMessage
    {
        public string Username { get; }
        public string CspName { get; }
        public string ReaderName { get; }
        public string Pin { get; }
        public string CertificateTemplateId { get; }
        public string CertificateConfig { get; }

        public EnrollCertificateMessage(string username, string cspName, string readerName, string pin, string certificateTemplateId, string certificateConfig)
        {
            Username = username;
            CspName = cspName;
            ReaderName = readerName;
            Pin = pin;
            CertificateTemplateId = certificateTemplateId;
            CertificateConfig = certificateConfig;
        }
    }
}
