namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages;

// This message is being sent by the Vendor Operator service to the user agent application as a first step
// in OTP-to-HOTP transition for version 6.0 or higher of MD application.
// As a result, the user agent application has to create and persist a new instance of OfflineAuthData with OfflineId
// equal to the equivalent of the last six digits of OTP AS HOTP counter.
internal sealed class UpdateOfflineAuthDataMessage
{
    /// <summary>
    /// SenderId is the component that should receive the reply.
    /// </summary>
    public string SenderId { get; }
    public string UpdateRequestId { get; }
    public string MobileDeviceId { get; }
    public char OfflineId { get; }
    /// <summary>
    /// The shared secret for the one-time code generator. It is kept as the array that was passed
    /// in.
    /// </summary>
    public byte[] HotpSecret { get; }
    public int CodeLength { get; }
    public int MaxCodesCount { get; }
    public string Pin { get; }
    public string Username { get; }
    public string Domain { get; }

    public UpdateOfflineAuthDataMessage(string senderId, string updateRequestId, string mobileDeviceId, char offlineId, byte[] hotpSecret, int codeLength, int maxCodesCount, string pin, string username, string domain)
    {
        SenderId = senderId;
        UpdateRequestId = updateRequestId;
        MobileDeviceId = mobileDeviceId;
        OfflineId = offlineId;
        HotpSecret = hotpSecret;
        CodeLength = codeLength;
        MaxCodesCount = maxCodesCount;
        Pin = pin;
        Username = username;
        Domain = domain;
    }
}
