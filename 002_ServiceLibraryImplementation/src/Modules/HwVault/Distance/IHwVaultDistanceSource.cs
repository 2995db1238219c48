using System;

namespace ServiceLibrary.Implementation.Modules.HwVault.Distance
{
    /// <summary>
    /// Produces distance samples from the configured source. The coordinator selects which source
    /// backs this, switching between the RSSI proxy and a measured method at run time without the
    /// consumer changing
    /// </summary>
    public interface IHwVaultDistanceSource
    {
        /// <summary>
        /// This is the only member, so a consumer subscribes here and never learns which source
        /// raises the samples.
        /// </summary>
        event EventHandler<HwVaultDistanceSample> DistanceMeasured;
    }
}
