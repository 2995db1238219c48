namespace Valvavan.BLE.Common.Commands
{
    /// <summary>
    /// A command the phone wrote, as handed to the command processor.
    /// </summary>
    public class BleIncomingCommand : BleCommand
    {
        public BleIncomingCommand(byte commandCode, bool isResponseExpected)
            : base(commandCode, isResponseExpected)
        {
        }

        public BleIncomingCommand(BleIncomingMessage message)
            : base(message.CommandCode, message.IsResponseExpected)
        {
            Payload = message.Payload;
        }
    }
}
