using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZALNELIO.FwUpdate;

/// <summary>Source of firmware images: lists the entries for a model and downloads an image by id.</summary>
public interface IFirmwareCatalog
{
    /// <summary>
    /// Lists the catalog entries for one model code, such as Hk5Models.DefaultModelCode.
    /// </summary>
    Task<IReadOnlyList<FirmwareCatalogEntry>> ListAsync(string modelCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes an id obtained from a ListAsync entry and returns the whole image in memory.
    /// </summary>
    Task<byte[]> DownloadAsync(string firmwareId, CancellationToken cancellationToken = default);
}
