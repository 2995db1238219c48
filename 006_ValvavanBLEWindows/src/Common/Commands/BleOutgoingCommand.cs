using System;

namespace Valvavan.BLE.Common.Commands
{
    /// <summary>
    /// A command to send over the characteristic; <see cref="ToBytes"/> gives the frame that
    /// <see cref="BleIncomingMessage.FromBytes"/> reads on the other side.
    /// </summary>
    public class BleOutgoingCommand : BleCommand
    {
        public BleOutgoingCommand(byte commandCode, bool isResponseExpected)
            : base(commandCode, isResponseExpected)
        {
        }

        public BleOutgoingCommand(byte commandCode, byte[] payload, bool isResponseExpected)
            : base(commandCode, isResponseExpected)
        {
            Payload = payload;
        }

        /// <summary>
        /// Rebuilds a command from the frame its sender wrote.
        /// </summary>
        public BleOutgoingCommand(BleIncomingMessage message)
            : this(message.CommandCode, message.Payload, message.IsResponseExpected)
        {
        }

        public byte[] ToBytes()
        {
            var frame = new byte[BleIncomingMessage.HeaderLength + Payload.Length];
            frame[0] = CommandCode;
            frame[1] = IsResponseExpected ? (byte)1 : (byte)0;
            Payload.CopyTo(frame, BleIncomingMessage.HeaderLength);
            return frame;
        }
    }
}
