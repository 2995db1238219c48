/*
 * Carries the data for rebuilding offline authentication data, received over BLE. It includes the
 * offline id, the HOTP secret, the code length, the maximum number of codes, and the PIN, user and
 * domain the data belongs to.
 */
namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages
{
    internal sealed class UpdateOfflineAuthDataByBleMessage
    {
        public string UpdateRequestId { get; }
        public string MobileDeviceId { get; }
        public char OfflineId { get; }
        /// <summary>
        /// The caller's array is stored by reference, so later changes to it show through this
        /// message.
        /// </summary>
        public byte[] HotpSecret { get; }
        /// <summary>
        /// Neither count is range-checked here; zero or negative values pass through as given.
        /// </summary>
        public int CodeLength { get; }
        public int MaxCodesCount { get; }
        public string Pin { get; }
        public string Username { get; }
        public string Domain { get; }

        public UpdateOfflineAuthDataByBleMessage(string updateRequestId, string mobileDeviceId, char offlineId, byte[] hotpSecret, int codeLength, int maxCodesCount, string pin, string username, string domain)
        {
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
}
