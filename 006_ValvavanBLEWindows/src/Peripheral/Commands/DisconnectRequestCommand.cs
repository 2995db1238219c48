/*
 * Builds or parses a disconnect request with command code 103 and no response expected, whose
 * payload is an optional UTF-8 reason.
 */
using System;
using Valvavan.BLE.Common;
using Valvavan.BLE.Common.Commands;

namespace Valvavan.BLE.Windows.Peripheral.Commands
{
    public class DisconnectRequestCommand : BleOutgoingCommand
    {
        public string? Reason { get; }

        public DisconnectRequestCommand(string? reason = null)
            : base((byte)103,
                  reason == null ? Array.Empty<byte>() : System.Text.Encoding.UTF8.GetBytes(reason),
                  false)
        {
            IsResponseExpected = false;
            Reason = reason;
        }

        public DisconnectRequestCommand(BleIncomingMessage message) : base(message)
        {
            IsResponseExpected = false;
            CommandCode = message.CommandCode;
            Payload = message.Payload;
            // An empty payload parses to null, so both a null reason and an empty-string reason
            // come back as null.
            Reason = Payload.Length == 0 ? null : System.Text.Encoding.UTF8.GetString(Payload);
        }
    }
}
