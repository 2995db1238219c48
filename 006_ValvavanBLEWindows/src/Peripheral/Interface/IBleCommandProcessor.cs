using System.Threading.Tasks;
using Valvavan.BLE.Common.Commands;

namespace Valvavan.BLE.Windows.Peripheral.Interface
{
    /// <summary>
    /// Carries out the commands phones write to the peripheral.
    /// </summary>
    public interface IBleCommandProcessor
    {
        /// <param name="deviceId">Platform id of the phone that wrote the command</param>
        /// <returns>The answer to notify the phone with, or null for none</returns>
        Task<BleOutgoingCommand?> ProcessCommandAsync(string deviceId, BleIncomingCommand command);
    }
}
