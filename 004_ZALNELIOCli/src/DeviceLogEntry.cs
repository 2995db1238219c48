namespace ZALNELIO.Cli;

// <summary>Where a chunk's record stood in the device's log, and the bytes at one place in it.</summary>
internal sealed record DeviceLogEntry(
    uint Seq,
    uint BootEpoch,
    ulong UptimeMs,
    int TotalLength,
    int ChunkOffset,
    byte[] Bytes)
{
    /// <summary>
    /// True only for the chunk that reaches exactly the end of its record; a record split across
    /// pages has its earlier chunks false.
    /// </summary>
    public bool EndsRecord => ChunkOffset + Bytes.Length == TotalLength;
}
