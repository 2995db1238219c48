/*
 * Declares one asynchronous query that returns the ids of matching device interfaces as strings,
 * which an optional token can cancel.
 */
namespace ZALNELIO.SDK.Client.Adapters;

/// <summary>Wraps <see cref="Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(string)"/> for testability.</summary>
public interface IDeviceInterfaceEnumerator
{
    Task<IReadOnlyList<string>> FindAllIdsAsync(
        string advancedQuerySyntaxFilter,
        CancellationToken cancellationToken = default
    );
}
