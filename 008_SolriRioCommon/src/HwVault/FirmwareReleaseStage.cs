namespace SolriRio.Common.HwVault;

// Feed stage the application pulls a vault firmware from.
public enum FirmwareReleaseStage
{
    /// <summary>
    /// Implicit values 0–2; inserting a stage renumbers later ones wherever they are stored as
    /// numbers.
    /// </summary>
    Alpha,
    Beta,
    Release,
}
