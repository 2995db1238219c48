// See Logon.cs: the full type name is the DataType on the wire.
namespace Valvavan.SharedMessages.VscProvisioning
{
    public record ProvisionVscAuthSharedMessage(string MobileDeviceId, string CertificateTemplateId, string CertificateConfig, string CspName,
        string UserName, string DomainName, string MobileDeviceName, string PhysicalMobileDeviceId, string Token);

    public record ProvisioningInProgressSharedMessage(string SenderId);

    /// <summary>
    /// OfflineId is a single char, the same type UpdateOfflineAuthDataSharedMessage uses for it.
    /// </summary>
    public record SaveVscAuthCredentialsSharedMessage(string SenderId, string VscName, string Pin, char OfflineId);

    /// <summary>
    /// Unlike the update and renew replies, it has no request id, so it cannot be matched to a
    /// particular save request.
    /// </summary>
    public record SaveVscCredentialsReplySharedMessage(bool CredentialsSaved);

    public record VscAuthProvisioningFailedSharedMessage(string SenderId);

    /// <summary>
    /// Records compare by value, but HotpSecret is an array and so compares by reference: two
    /// messages holding equal secret bytes in different arrays are not equal.
    /// </summary>
    public record UpdateOfflineAuthDataSharedMessage(string SenderId, string UpdateRequestId, string MobileDeviceId, char OfflineId,
        byte[] HotpSecret, int CodeLength, int MaxCodesCount, string Pin, string Username, string Domain);

    /// <summary>
    /// Echoes the request's UpdateRequestId, so the sender can pair the result with its update.
    /// </summary>
    public record UpdateOfflineAuthDataReplySharedMessage(string UpdateRequestId, bool Success);

    public record RenewVscAuthSharedMessage(string SenderId, string MobileDeviceId, string RenewRequestId, string VscName, string Pin,
        string CertificateTemplateId, string CertificateConfig, string Token);

    /// <summary>
    /// Echoes RenewRequestId from a renew request.
    /// </summary>
    public record RenewVscAuthReplySharedMessage(string RenewRequestId, bool Success);
}
