/*
 * Maps centimetres to a zone using inclusive upper bounds: a distance equal to NearCm is Near.
 */
namespace SolriRio.Controls;

public static class ProximityZoneHelper
{
    public static ProximityZone GetZone(double distanceCm) =>
        distanceCm <= ProximityZoneThresholds.NearCm ? ProximityZone.Near
        : distanceCm <= ProximityZoneThresholds.MediumCm ? ProximityZone.Medium
        : ProximityZone.Far;
}
