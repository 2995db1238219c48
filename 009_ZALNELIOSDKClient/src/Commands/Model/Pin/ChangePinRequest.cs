/*
 * Holds the current and new PIN strings for a change-PIN command and rejects null for either at
 * construction.
 */
using System;

namespace ZALNELIO.SDK.Client.Commands.Model.Pin
{
    /// <summary>
    /// Request payload for the change-PIN control command.
    /// </summary>
    public sealed class ChangePinRequest
    {
        public string CurrentPin
        {
            get;
        }

        public string NewPin
        {
            get;
        }

        public ChangePinRequest(string currentPin, string newPin)
        {
            // Only null is rejected here: empty strings, length and digit rules are not checked.
            CurrentPin = currentPin ?? throw new ArgumentNullException(nameof(currentPin));
            NewPin = newPin ?? throw new ArgumentNullException(nameof(newPin));
        }
    }
}
