/*
 * Wraps a CanLogon byte in an outgoing command whose payload is exactly that one byte; the caller
 * supplies the command code and the response flag.
 */
namespace Valvavan.BLE.Windows.Peripheral.Commands
{
    /// <summary>
    /// Outgoing command that carries a single-byte CanLogon payload.
    /// </summary>
    internal class DesktopStatusCommand : Valvavan.BLE.Common.Commands.BleOutgoingCommand
    {
        public byte CanLogon { get; private set; }

        public DesktopStatusCommand(byte commandCode, byte canLogon, bool isResponseExpected)
            : base(commandCode, isResponseExpected)
        {
            CanLogon = canLogon;
            Payload = new byte[] { canLogon };
        }
    }
}
