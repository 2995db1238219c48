namespace ZALNELIO.FwUpdate;

/// <summary>
/// RequestTimeout is applied before the pre-upload check and again after reconnecting.
/// SwapWaitTimeout bounds the whole reconnect loop, including pauses.
/// </summary>
public sealed class UpdateOptions
{
    public int ChunkSize { get; init; } = 0;

    /// <summary>Confirm the image immediately after the swap.</summary>
    public bool Confirm { get; init; } = true;

    /// <summary>Request timeout for the SMP exchanges.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// How long a single upload chunk's response is awaited.
    /// </summary>
    public TimeSpan UploadChunkTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>How long the client tries to reconnect to the device after the swap reset.</summary>
    public TimeSpan SwapWaitTimeout { get; init; } = TimeSpan.FromSeconds(60);
}
