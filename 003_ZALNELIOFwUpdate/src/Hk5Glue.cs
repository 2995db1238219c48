namespace ZALNELIO.FwUpdate;

/// <summary>
/// Product glue for the ZALNELIO: the model designator used for catalog requests.
/// </summary>
public static class Hk5Models
{
    /// <summary>
    /// Sent as the model code when requesting catalog listings.
    /// </summary>
    public const string DefaultModelCode = "ZALNELIO0";
}

public enum GateStatus { Open, Closed }
