// See Logon.cs: the full type name is the DataType on the wire.
namespace Valvavan.SharedMessages.VscProvisioning.EntraId
{
    /// <summary>
    /// Positional record: each parameter becomes a property, and copies compare by value.
    /// </summary>
    public record ProvisionEntraIdVscAuthSharedMessage(string MobileDeviceId, string UserName, string MobileDeviceName,
        string PhysicalMobileDeviceId, string Domain, string Token, string CspName);

    /// <summary>
    /// Unlike the provisioning message, it names the sender and a RenewRequestId that a reply can
    /// echo back to match the request.
    /// </summary>
    public record RenewEntraIdVscAuthSharedMessage(string SenderId, string MobileDeviceId, string RenewRequestId, string VscName, string Pin, string Token);

    public record CreateCertificateForEntraIdSharedMessage(string TenantId, string Csr);

    /// <summary>
    /// The answer to the certificate request above, carrying the issued certificate together with
    /// the CA's public certificate.
    /// </summary>
    public record CreateCertificateForEntraIdSharedMessageReply(string Certificate, string CaPublicCertificate);
}
