/*
 * Turns a raw incoming BLE command into a password unlock request by splitting its UTF-8 payload
 * on NUL separators into phone name, login, password and an optional routing id.
 */
using Valvavan.BLE.Common;
using Valvavan.BLE.Common.Commands;
using System;
using System.Text;

namespace ServiceLibrary.Implementation.Modules.BLE.Commands.Incoming
{
    // Mobile -> service command with dispatch byte 0x01.
    // Payload = UTF8{phoneName\0login\0password[\0routingId]}; the routingId is optional.
    public class PcUnlockWithPasswordCommand : BleIncomingCommand
    {
        public string PhoneName { get; }
        public string Login { get; }
        public string Password { get; }
        public string RoutingId { get; }

        public PcUnlockWithPasswordCommand(BleIncomingCommand command)
            : base(0x01, command.IsResponseExpected)
        {
            // At least three tokens are required, or the indexing below throws
            // IndexOutOfRangeException. For example, "Phone\0user\0pw" yields three tokens and an
            // empty RoutingId, and any tokens after the fourth are ignored.
            string[] tokens = Encoding.UTF8.GetString(command.Payload).Split('\0');

            PhoneName = tokens[0];
            Login = tokens[1];
            Password = tokens[2];
            RoutingId = tokens.Length > 3 ? tokens[3] : string.Empty;
        }
    }
}
