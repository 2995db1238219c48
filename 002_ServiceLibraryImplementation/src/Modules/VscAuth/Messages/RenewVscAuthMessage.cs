namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages
{
    /// <summary>
    /// This message is being sent by a background service to inform the local agent about he need to renew VSC Auth.
    /// </summary>
    internal class RenewVscAuthMessage
    {
        /// <summary>
        /// SenderId is the component that should receive the reply.
        /// </summary>
        public string SenderId { get; }
        public string MobileDeviceId { get; }
        public string RenewRequestId { get; }
        public string VscName { get; }
        public string Pin { get; }
        public string CertificateTemplateId { get; }
        public string CertificateConfig { get; }
        public string Token { get; }

        public RenewVscAuthMessage(string senderId, string mobileDeviceId, string renewRequestId, string vscName,
            string pin, string certificateTemplateId, string certificateConfig, string token)
        {
            SenderId = senderId;
            MobileDeviceId = mobileDeviceId;
            RenewRequestId = renewRequestId;
            VscName = vscName;
            Pin = pin;
            CertificateTemplateId = certificateTemplateId;
            CertificateConfig = certificateConfig;
            Token = token;
        }
    }
}
