/*
 * Parses a BLE command's NUL-separated UTF-8 payload into an offline code update request, turning
 * several text fields into a char, a byte array and integers.
 */
using Valvavan.BLE.Common;
using Valvavan.BLE.Common.Commands;
using System;
using System.Text;

namespace ServiceLibrary.Implementation.Modules.BLE.Commands.Incoming
{
    // Mobile -> service command with dispatch byte 0x03. Payload =
    // UTF8{updateRequestId\0mobileDeviceId\0offlineId\0base64Secret\0codeLength\0maxCodes\0pin\0username\0domain}.
    public class UpdateOfflineCodesCommand : BleIncomingCommand
    {
        public string UpdateRequestId { get; }
        public string MobileDeviceId { get; }
        public char OfflineId { get; }
        public byte[] HotpSecret { get; }
        public int CodeLength { get; }
        public int MaxCodesCount { get; }
        public string Pin { get; }
        public string Username { get; }
        public string Domain { get; }

        public UpdateOfflineCodesCommand(BleCommand command)
            : base(0x03, command.IsResponseExpected)
        {
            // Exactly nine fields are read. Fewer throws IndexOutOfRangeException, and extra
            // tokens are ignored.
            string[] tokens = Encoding.UTF8.GetString(command.Payload).Split('\0');

            UpdateRequestId = tokens[0];
            MobileDeviceId = tokens[1];
            // char.Parse accepts exactly one character; a longer or empty token throws
            // FormatException.
            OfflineId = char.Parse(tokens[2]);
            // The secret must be valid Base64, or FormatException is thrown.
            HotpSecret = Convert.FromBase64String(tokens[3]);
            // int.Parse uses the current culture and throws on non-numeric text or on values
            // outside the int range.
            CodeLength = int.Parse(tokens[4]);
            MaxCodesCount = int.Parse(tokens[5]);
            Pin = tokens[6];
            Username = tokens[7];
            Domain = tokens[8];
        }
    }
}
