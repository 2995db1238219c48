using System;

namespace ZALNELIO.SDK.Client.Commands.Model.Pin
{
    /// <summary>
    /// Request payload for the PUK-unlock control command.
    /// </summary>
    public sealed class UnlockPukRequest
    {
        public string Puk { get; }

        public UnlockPukRequest(string puk)
        {
            // Only null is rejected; the PUK minimum length comes from the device profile, not
            // this check.
            Puk = puk ?? throw new ArgumentNullException(nameof(puk));
        }
    }
}
