using System;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault
{
    /// <summary>
    /// Keeps the supervisor off the link while a gate holds. Held while prerun runs and during
    /// ranging, and released whenever the supervisor checks, so a check that finds a hold released
    /// comes back on the next release
    /// </summary>
    internal interface IDongleLinkGate
    {
        bool IsHeld { get; }

        event EventHandler Released;

        /// <summary>
        /// Dispose the returned scope to release the hold; IsHeld stays true until it is disposed.
        /// </summary>
        System.IDisposable Hold();
    }
}
