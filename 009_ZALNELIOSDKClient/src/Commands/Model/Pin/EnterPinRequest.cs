using System;

namespace ZALNELIO.SDK.Client.Commands.Model.Pin
{
    /// <summary>
    /// Request payload for the enter-PIN control command.
    /// </summary>
    public sealed class EnterPinRequest
    {
        public string Pin { get; }

        public EnterPinRequest(string pin)
        {
            // Only null is rejected; empty or short PINs are left for the device to refuse.
            Pin = pin ?? throw new ArgumentNullException(nameof(pin));
        }
    }
}
