namespace SolriRio.Controls;

/// <summary>
/// Proximity bucket used for the signal-strength icon and the hover text.
/// </summary>
public enum ProximityZone
{
    /// <summary>
    /// Numeric order runs from nearest to farthest.
    /// </summary>
    Near = 0,
    Medium = 1,
    /// <summary>
    /// With the thresholds below, 150 cm is Near, 150.1 cm is Medium, 400 cm is Medium and 400.1 cm
    /// is Far.
    /// </summary>
    Far = 2
}

/// <summary>
/// Cutoffs, in distance-equivalent centimetres, between the three proximity buckets.
/// </summary>
public static class ProximityZoneThresholds
{
    /// <summary>Up to and including this converted distance → <see cref="ProximityZone.Near"/>.</summary>
    public const double NearCm = 150;

    /// <summary>Up to and including this converted distance → <see cref="ProximityZone.Medium"/>; beyond → <see cref="ProximityZone.Far"/>.</summary>
    public const double MediumCm = 400;
}
