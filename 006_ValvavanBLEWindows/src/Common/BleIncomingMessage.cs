using System;

namespace Valvavan.BLE.Common
{
    /// <summary>
    /// One frame as it arrives over the characteristic: byte 0 the command code, byte 1 the
    /// response flag (1 when the sender waits for an answer), the rest the payload.
    /// </summary>
    public sealed class BleIncomingMessage
    {
        internal const int HeaderLength = 2;

        public byte CommandCode { get; }
        public bool IsResponseExpected { get; }
        public byte[] Payload { get; }

        private BleIncomingMessage(byte commandCode, bool isResponseExpected, byte[] payload)
        {
            CommandCode = commandCode;
            IsResponseExpected = isResponseExpected;
            Payload = payload;
        }

        /// <summary>
        /// Null when the data is shorter than the two header bytes.
        /// </summary>
        public static BleIncomingMessage? FromBytes(byte[] data)
        {
            if (data.Length < HeaderLength)
                return null;

            return new BleIncomingMessage(data[0], data[1] != 0, data.AsSpan(HeaderLength).ToArray());
        }
    }
}
