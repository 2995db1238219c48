using ZALNELIO.SDK.Client.Device;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Both rules are derived from the device passed in. A zero minimum from GetMinimumPinLength is
    /// a floor to carry forward, not a length to enforce.
    /// </summary>
    internal interface IHwVaultPinPolicy
    {
        /// <summary>
        /// Folds the profile's consumer and generator minimums into the applet floor, bounded by
        /// <see cref="IHwVaultDevice.AppletMaxPinLength"/>. Zero reports cannot, and callers carry that
        /// floor forward rather than treating it as a value
        /// </summary>
        byte GetMinimumPinLength(IHwVaultDevice device);

        /// <summary>
        /// The setting path's rule. No attempt, no pairing and no session: unlike
        /// the lock screen, which confirms its attempt unconditionally, this path checks
        /// both flags first and leaves the checklist live in either state
        /// </summary>
        HwVaultSetPinRule GetSetPinRule(IHwVaultDevice device);
    }
}
