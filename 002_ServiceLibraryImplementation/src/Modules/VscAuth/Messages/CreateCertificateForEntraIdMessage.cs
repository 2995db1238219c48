namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages;

// This message is sent by the mobile service to the subscriber with the recipientId.
// The subscriber should process the request by creating a certificate for Entra ID authentication and a CA public key certificate,
// and send the reply message with the results.

internal sealed class CreateCertificateForEntraIdMessage
{
    public string TenantId { get; }
    public string RecipientId { get; }
    public string CSR { get; }

    public CreateCertificateForEntraIdMessage(string recipientId, string tenantId, string csr)
    {
        RecipientId = recipientId;
        TenantId = tenantId;
        CSR = csr;
    }
}
