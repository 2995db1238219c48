/*
 * Runs a WinRT device enumeration with the caller's query filter and reduces each result to its id
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace ZALNELIO.SDK.Client.Adapters.WinRt;

/// <summary>Production <see cref="IDeviceInterfaceEnumerator"/> backed by WinRT device enumeration.</summary>
public sealed class WinRtDeviceInterfaceEnumerator : IDeviceInterfaceEnumerator
{
    public async Task<IReadOnlyList<string>> FindAllIdsAsync(
        string advancedQuerySyntaxFilter,
        CancellationToken cancellationToken = default
    )
    {
        // AsTask turns the WinRT operation into a Task so the token can cancel it.
        var collection = await DeviceInformation
            .FindAllAsync(advancedQuerySyntaxFilter)
            .AsTask(cancellationToken);
        // ToArray copies the ids into a plain array, so callers hold no WinRT collection.
        return collection.Select(static i => i.Id).ToArray();
    }
}
