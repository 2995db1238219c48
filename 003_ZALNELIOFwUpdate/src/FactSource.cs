namespace ZALNELIO.FwUpdate;

/// <summary>Confidence in a fact carried by an IFC.</summary>
public enum FactSource
{
    Stated,
    Derived,
    Assumed,
    /// <summary>
    /// Distinct from Unavailable; the two values are separate cases.
    /// </summary>
    NotProgrammed,
    Unavailable,
}
