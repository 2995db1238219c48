using System.Threading;
using System.Threading.Tasks;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// Opens a byte-preserving SMP channel to the device's DFU interface.
/// </summary>
public interface ISmpConnector
{
    /// <summary>
    /// The options supply the scan timeout used while searching for the port.
    /// </summary>
    Task<ISmpTransport> ConnectAsync(ScanOptions options, CancellationToken cancellationToken = default);
}
