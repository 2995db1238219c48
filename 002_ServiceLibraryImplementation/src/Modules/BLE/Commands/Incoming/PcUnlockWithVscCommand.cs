/*
 * Turns a raw incoming BLE command into a VSC unlock request by splitting its UTF-8 payload on NUL
 * separators into name, domain, PIN, phone id and an optional routing id.
 */
using Valvavan.BLE.Common;
using Valvavan.BLE.Common.Commands;
using System;
using System.Text;

namespace ServiceLibrary.Implementation.Modules.BLE.Commands.Incoming
{
    // Mobile -> service command with dispatch byte 0x02.
    // Payload = UTF8{name\0domain\0pin\0phoneId[\0routingId]}; the routingId is optional.
    public class PcUnlockWithVscCommand : BleIncomingCommand
    {
        public string Name { get; }
        public string Domain { get; }
        public string Pin { get; }
        public string PhoneId { get; }
        public string RoutingId { get; }

        public PcUnlockWithVscCommand(BleIncomingCommand command)
            : base(0x02, command.IsResponseExpected)
        {
            // At least four tokens are required, or the indexing below throws
            // IndexOutOfRangeException. With exactly four tokens RoutingId is empty, and tokens
            // after the fifth are ignored.
            string[] tokens = Encoding.UTF8.GetString(command.Payload).Split('\0');

            Name = tokens[0];
            Domain = tokens[1];
            Pin = tokens[2];
            PhoneId = tokens[3];
            RoutingId = tokens.Length > 4 ? tokens[4] : string.Empty;
        }
    }
}
