/*
 * Message type holding one certificate as a string, empty by default.
 */
namespace SolriRio.Common.Modules.VscAuth.PublicMessages
{
    public sealed class InstallCertificateOnSmartcardMessage
    {
        public string Certificate { get; set; } = string.Empty;
    }
}
