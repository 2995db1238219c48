using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// Byte-preserving SMP channel. Commands are complete frames; response demultiplexing is done
/// above this layer.
/// </summary>
public interface ISmpTransport : IAsyncDisposable
{
    /// <summary>
    /// Transport-reported limit for a single outgoing write.
    /// </summary>
    int MaxWriteSize { get; }

    /// <summary>
    /// Completion means the frame was written, not that the device has answered; responses arrive
    /// via NotificationReceived.
    /// </summary>
    Task SendFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken = default);

    /// <summary>Fires for each chunk of inbound bytes.</summary>
    event EventHandler<ReadOnlyMemory<byte>>? NotificationReceived;
}
