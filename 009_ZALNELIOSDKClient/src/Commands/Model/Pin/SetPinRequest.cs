using System;
using ZALNELIO.SDK.Client.Commands.Model.Device;

namespace ZALNELIO.SDK.Client.Commands.Model.Pin
{
    /// <summary>
    /// Request payload for the SET_PIN control command (first-time PIN
    /// enrollment).
    /// </summary>
    public sealed class SetPinRequest
    {
        public string NewPin { get; }

        /// <summary>
        /// Set the mandatory-change flag on the device data.
        /// </summary>
        public bool RequireChange { get; init; }

        /// <summary>
        /// Optional DeviceProfile settings to store in the same SET_PIN
        /// transaction.
        /// </summary>
        public SetDeviceProfileRequest? Profile { get; init; }

        /// <summary>
        /// Only null is rejected. RequireChange and Profile are init-only, so they default to false
        /// and null unless set in an initializer.
        /// </summary>
        public SetPinRequest(string newPin)
        {
            NewPin = newPin ?? throw new ArgumentNullException(nameof(newPin));
        }
    }
}
