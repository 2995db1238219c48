using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// A <i>passive</i> byte source tailing the device's log byte stream. It carries no command
/// responses, which is why it is a separate API from <see cref="ISmpTransport"/>.
/// </summary>
public interface ILiveLogPort : IDisposable
{
    /// <summary>Read up to <c>buffer.Length</c> bytes; 0 only at end-of-stream (device detached/reset).</summary>
    Task<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);

    /// <summary>False once the port is known-dead and every <see cref="ReadAsync"/> returns 0.</summary>
    bool IsAlive { get; }
}

/// <summary>Transition notifications from the logs port.</summary>
public enum LiveLogPortEvent { Lost, Reopened }
