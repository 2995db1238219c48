namespace ZALNELIO.FwUpdate;

/// <summary>Stages of a firmware update run.</summary>
public enum UpdateStage
{
    /// <summary>
    /// Listed in the order the stages run during an update.
    /// </summary>
    Uploading,
    MarkingForTest,
    Resetting,
    Reconnecting,
    Verifying,
    Confirming,
}
