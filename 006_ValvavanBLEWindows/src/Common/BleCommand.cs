using System;

namespace Valvavan.BLE.Common
{
    /// <summary>
    /// A command of the phone protocol: a command code, whether the sender waits for an answer, and
    /// the payload.
    /// </summary>
    public class BleCommand
    {
        public byte CommandCode { get; protected set; }
        public bool IsResponseExpected { get; protected set; }
        public byte[] Payload { get; protected set; } = Array.Empty<byte>();

        public BleCommand(byte commandCode, bool isResponseExpected)
        {
            CommandCode = commandCode;
            IsResponseExpected = isResponseExpected;
        }
    }
}
