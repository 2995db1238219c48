/*
 * Carries two strings back as a reply, an issued certificate and a CA public certificate, both
 * settable after construction.
 */
namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages;

internal sealed class CreateCertificateForEntraIdMessageReply
{
    public string Certificate { get; set; }
    public string CaPublicCertificate { get; set; }

    public CreateCertificateForEntraIdMessageReply(string certificate, string caPublicCertificate)
    {
        Certificate = certificate;
        CaPublicCertificate = caPublicCertificate;
    }
}
