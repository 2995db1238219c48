/*
 * Builds a BleCommand with fixed byte 4, copying another command's response flag.
 */
using Valvavan.BLE.Common;

namespace ServiceLibrary.Implementation.Modules.BLE.Commands.Incoming
{
    public class PcLockCommand : BleCommand
    {
        /// <summary>
        /// Only IsResponseExpected is read from the argument, and a null argument throws.
        /// </summary>
        public PcLockCommand(BleCommand command)
            : base((byte)4, command.IsResponseExpected)
        { }
    }
}
