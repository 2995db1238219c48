/*
 * Carries an RSSI value as command code 100, with the four BitConverter bytes of the int in
 * machine byte order as payload.
 */
using System;
using Valvavan.BLE.Common;
using Valvavan.BLE.Common.Commands;

namespace Valvavan.BLE.Windows.Peripheral.Commands
{
    public class RssiUpdateCommand : BleOutgoingCommand
    {
        public int Rssi { get; }

        public RssiUpdateCommand(int rssi)
            : base((byte)100, BitConverter.GetBytes(rssi), false)
        {
            IsResponseExpected = false;
            Rssi = rssi;
        }

        public RssiUpdateCommand(BleIncomingMessage message) : base(message)
        {
            IsResponseExpected = false;
            CommandCode = message.CommandCode;
            Payload = message.Payload;
            // A payload shorter than four bytes yields 0; bytes after the first four are ignored.
            Rssi = Payload.Length >= 4 ? BitConverter.ToInt32(Payload, 0) : 0;
        }
    }
}
