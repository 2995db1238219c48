namespace ZALNELIO.FwUpdate;

/// <summary>Progress of an <see cref="FirmwareUpdateClient.UpdateAsync"/> operation.</summary>
public readonly record struct UploadProgress(long Offset, long Total, TimeSpan Elapsed)
{
    /// <summary>Completion percentage, 0–100.</summary>
    public double Percent => Total == 0 ? 0 : 100.0 * Offset / Total;
}
