namespace SolriRio.Common.Workstation;

/// <summary>
/// Provides the persisted workstation ID.
/// </summary>
public interface IWorkstationIdProvider
{
    /// <summary>
    /// Loads the workstation ID.
    /// </summary>
    /// <returns>
    /// The workstation ID.
    /// </returns>
    string LoadWorkstationId();
}
