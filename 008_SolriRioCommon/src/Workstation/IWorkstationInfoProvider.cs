namespace SolriRio.Common.Workstation;

/// <summary>
/// Provides access to workstation metadata.
/// </summary>
public interface IWorkstationInfoProvider
{
    /// <summary>
    /// Gets the currently assigned workstation ID.
    /// </summary>
    string WorkstationId { get; }

    /// <summary>
    /// Gets the local operating system name.
    /// </summary>
    string OsName { get; }

    /// <summary>
    /// Gets the machine name of the device.
    /// </summary>
    string MachineName { get; }

    /// <summary>
    /// Gets the application version.
    /// </summary>
    string AppVersion { get; }

    /// <summary>
    /// Gets the network domain the machine is joined to.
    /// </summary>
    string Domain { get; }

    /// <summary>
    /// Returns a snapshot of all workstation metadata values in a single call.
    /// </summary>
    WorkstationInfo GetWorkstationInfo();
}
